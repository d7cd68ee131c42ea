namespace Obrotro.MeldaRixSync.Monitor.Properties {
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Obrotro.MeldaRixSync.Monitor.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string ADCredentialFailure {
            get {
                return ResourceManager.GetString("ADCredentialFailure", resourceCulture);
            }
        }
        
        internal static string ApersandReplacement {
            get {
                return ResourceManager.GetString("ApersandReplacement", resourceCulture);
            }
        }
        
        internal static string APPLICATION_CODE {
            get {
                return ResourceManager.GetString("APPLICATION_CODE", resourceCulture);
            }
        }
        
        internal static string APPLICATION_CODE_SHORT {
            get {
                return ResourceManager.GetString("APPLICATION_CODE_SHORT", resourceCulture);
            }
        }
        
        internal static string AuthPage_LoginFailed {
            get {
                return ResourceManager.GetString("AuthPage_LoginFailed", resourceCulture);
            }
        }
        
        internal static string AuthPage_LoginSuccessful {
            get {
                return ResourceManager.GetString("AuthPage_LoginSuccessful", resourceCulture);
            }
        }
        
        internal static string AuthPage_SamlLoginInProgress {
            get {
                return ResourceManager.GetString("AuthPage_SamlLoginInProgress", resourceCulture);
            }
        }
        
        internal static string AuthPage_WebpopLoginInProgress {
            get {
                return ResourceManager.GetString("AuthPage_WebpopLoginInProgress", resourceCulture);
            }
        }
        
        internal static string ColumnCreatorForFolders {
            get {
                return ResourceManager.GetString("ColumnCreatorForFolders", resourceCulture);
            }
        }
        
        internal static string ColumnNameForFolders {
            get {
                return ResourceManager.GetString("ColumnNameForFolders", resourceCulture);
            }
        }
        
        internal static string ColumnSizeForFolders {
            get {
                return ResourceManager.GetString("ColumnSizeForFolders", resourceCulture);
            }
        }
        
        internal static string ErrorDeletingJob {
            get {
                return ResourceManager.GetString("ErrorDeletingJob", resourceCulture);
            }
        }
        
        internal static string ErrorExecutingConfigTool {
            get {
                return ResourceManager.GetString("ErrorExecutingConfigTool", resourceCulture);
            }
        }
        
        internal static string ErrorLoadingMonitor {
            get {
                return ResourceManager.GetString("ErrorLoadingMonitor", resourceCulture);
            }
        }
        
        internal static string ErrorSettingFolderSync {
            get {
                return ResourceManager.GetString("ErrorSettingFolderSync", resourceCulture);
            }
        }
        
        internal static string FailToAuthenticate {
            get {
                return ResourceManager.GetString("FailToAuthenticate", resourceCulture);
            }
        }
        
        internal static string FailToCommunicateWithTheSyncEngine {
            get {
                return ResourceManager.GetString("FailToCommunicateWithTheSyncEngine", resourceCulture);
            }
        }
        
        internal static string FailToCreateFolder {
            get {
                return ResourceManager.GetString("FailToCreateFolder", resourceCulture);
            }
        }
        
        internal static string FailToCreateHomeDirectory {
            get {
                return ResourceManager.GetString("FailToCreateHomeDirectory", resourceCulture);
            }
        }
        
        internal static string FailToFindHomeDirectory {
            get {
                return ResourceManager.GetString("FailToFindHomeDirectory", resourceCulture);
            }
        }
        
        internal static string FailToOpenWebsite {
            get {
                return ResourceManager.GetString("FailToOpenWebsite", resourceCulture);
            }
        }
        
        internal static string FailToRetrieveAccounts {
            get {
                return ResourceManager.GetString("FailToRetrieveAccounts", resourceCulture);
            }
        }
        
        internal static string FailToStartSyncEngine {
            get {
                return ResourceManager.GetString("FailToStartSyncEngine", resourceCulture);
            }
        }
        
        internal static string FailToUnlinkAccount {
            get {
                return ResourceManager.GetString("FailToUnlinkAccount", resourceCulture);
            }
        }
        
        internal static string FailureToConnectToMeldaRix {
            get {
                return ResourceManager.GetString("FailureToConnectToMeldaRix", resourceCulture);
            }
        }
        
        internal static string Feedback_Balloon_Text {
            get {
                return ResourceManager.GetString("Feedback_Balloon_Text", resourceCulture);
            }
        }
        
        internal static string FileProgressNotification {
            get {
                return ResourceManager.GetString("FileProgressNotification", resourceCulture);
            }
        }
        
        internal static string FolderIsDriveRootError {
            get {
                return ResourceManager.GetString("FolderIsDriveRootError", resourceCulture);
            }
        }
        
        internal static string FolderNotEmptyWarning {
            get {
                return ResourceManager.GetString("FolderNotEmptyWarning", resourceCulture);
            }
        }
        
        internal static string FormsAuthDescription {
            get {
                return ResourceManager.GetString("FormsAuthDescription", resourceCulture);
            }
        }
        
        internal static string FormsAuthLoginSuccessful {
            get {
                return ResourceManager.GetString("FormsAuthLoginSuccessful", resourceCulture);
            }
        }
        
        internal static string GigabyteAbr {
            get {
                return ResourceManager.GetString("GigabyteAbr", resourceCulture);
            }
        }
        
        internal static string HomeFolderNotFound {
            get {
                return ResourceManager.GetString("HomeFolderNotFound", resourceCulture);
            }
        }
        
        internal static string INITIAL_WIZARD_BACK {
            get {
                return ResourceManager.GetString("INITIAL_WIZARD_BACK", resourceCulture);
            }
        }
        
        internal static string INITIAL_WIZARD_CANCEL {
            get {
                return ResourceManager.GetString("INITIAL_WIZARD_CANCEL", resourceCulture);
            }
        }
        
        internal static string INITIAL_WIZARD_FINISH {
            get {
                return ResourceManager.GetString("INITIAL_WIZARD_FINISH", resourceCulture);
            }
        }
        
        internal static string INITIAL_WIZARD_HELP {
            get {
                return ResourceManager.GetString("INITIAL_WIZARD_HELP", resourceCulture);
            }
        }
        
        internal static string INITIAL_WIZARD_NEXT {
            get {
                return ResourceManager.GetString("INITIAL_WIZARD_NEXT", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_ACCOUNT {
            get {
                return ResourceManager.GetString("INITIALSETUP_ACCOUNT", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_ACCOUNT_YOU_WANT_TO_CONFIGURE {
            get {
                return ResourceManager.GetString("INITIALSETUP_ACCOUNT_YOU_WANT_TO_CONFIGURE", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_AUTH_COMPANY {
            get {
                return ResourceManager.GetString("INITIALSETUP_AUTH_COMPANY", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_AUTH_SUBDOMAIN {
            get {
                return ResourceManager.GetString("INITIALSETUP_AUTH_SUBDOMAIN", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_AUTH_USERNAME {
            get {
                return ResourceManager.GetString("INITIALSETUP_AUTH_USERNAME", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_BEGIN_BROWSER_LOGIN {
            get {
                return ResourceManager.GetString("INITIALSETUP_BEGIN_BROWSER_LOGIN", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_BROWSE {
            get {
                return ResourceManager.GetString("INITIALSETUP_BROWSE", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_BrowseFolderLength {
            get {
                return ResourceManager.GetString("INITIALSETUP_BrowseFolderLength", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_btnFormsAuth_LOCATION_X {
            get {
                return ResourceManager.GetString("INITIALSETUP_btnFormsAuth_LOCATION_X", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_btnFormsAuth_LOCATION_Y {
            get {
                return ResourceManager.GetString("INITIALSETUP_btnFormsAuth_LOCATION_Y", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_btnFormsAuth_SIZE_LENGTH {
            get {
                return ResourceManager.GetString("INITIALSETUP_btnFormsAuth_SIZE_LENGTH", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_btnFormsAuth_SIZE_WIDTH {
            get {
                return ResourceManager.GetString("INITIALSETUP_btnFormsAuth_SIZE_WIDTH", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_OBROTRO_MELDARIX_SYNC_SETUP {
            get {
                return ResourceManager.GetString("INITIALSETUP_OBROTRO_MELDARIX_SYNC_SETUP", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_COMPAYN {
            get {
                return ResourceManager.GetString("INITIALSETUP_COMPAYN", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_EMAIL {
            get {
                return ResourceManager.GetString("INITIALSETUP_EMAIL", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_ENFORCEDFOLDER_TOOLTIP_TEXT {
            get {
                return ResourceManager.GetString("INITIALSETUP_ENFORCEDFOLDER_TOOLTIP_TEXT", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_ENTER_THE_PASSWORD_ASSOCIATED_WITH_YOUR_MELDARIX_ACCOUNT {
            get {
                return ResourceManager.GetString("INITIALSETUP_ENTER_THE_PASSWORD_ASSOCIATED_WITH_YOUR_MELDARIX_ACCOUNT" +
                        "", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_ENTER_YOUR_EMAIL_ADDRESS {
            get {
                return ResourceManager.GetString("INITIALSETUP_ENTER_YOUR_EMAIL_ADDRESS", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_ENTER_YOUR_EMAIL_OR_ADCREDENTIAL {
            get {
                return ResourceManager.GetString("INITIALSETUP_ENTER_YOUR_EMAIL_OR_ADCREDENTIAL", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_ENTER_YOUR_MELDARIX_SUBDOMAIN_TO_SYNC {
            get {
                return ResourceManager.GetString("INITIALSETUP_ENTER_YOUR_MELDARIX_SUBDOMAIN_TO_SYNC", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_ENTER_YOUR_SUBDOMAIN {
            get {
                return ResourceManager.GetString("INITIALSETUP_ENTER_YOUR_SUBDOMAIN", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_FAVORITE_FOLDERS {
            get {
                return ResourceManager.GetString("INITIALSETUP_FAVORITE_FOLDERS", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_FILE_SYNC_TOOL_SETUP_IS_UNABLE_TO_CONTINUE {
            get {
                return ResourceManager.GetString("INITIALSETUP_FILE_SYNC_TOOL_SETUP_IS_UNABLE_TO_CONTINUE", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_FILES_WILL_BE_DOWNLOADED_ON_DEMAND_IDEAL_FOR_XENDESKTOP_DEPLOYMENTS_OR_MACHINES {
            get {
                return ResourceManager.GetString("INITIALSETUP_FILES_WILL_BE_DOWNLOADED_ON_DEMAND_IDEAL_FOR_XENDESKTOP_DEPL" +
                        "OYMENTS_OR_MACHINES", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_FILES_WILL_BE_DOWNLOADED_TO_YOUR_MACHINE_THIS_IS_IDEAL_FOR_LAPTOP_OR_MACHINES {
            get {
                return ResourceManager.GetString("INITIALSETUP_FILES_WILL_BE_DOWNLOADED_TO_YOUR_MACHINE_THIS_IS_IDEAL_FOR_L" +
                        "APTOP_OR_MACHINES", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_FOR_YOUR_MELDARIX_USERNAME_EMAIL_LOGINUSERNAME {
            get {
                return ResourceManager.GetString("INITIALSETUP_FOR_YOUR_MELDARIX_USERNAME_EMAIL_LOGINUSERNAME", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_FORGOT_PASSWORD {
            get {
                return ResourceManager.GetString("INITIALSETUP_FORGOT_PASSWORD", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_INVALID_EMAIL_ADDRESS_OR_PASSWORD {
            get {
                return ResourceManager.GetString("INITIALSETUP_INVALID_EMAIL_ADDRESS_OR_PASSWORD", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_LABEL2_PASSWORD {
            get {
                return ResourceManager.GetString("INITIALSETUP_LABEL2_PASSWORD", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_LABEL5_LOCATION_X {
            get {
                return ResourceManager.GetString("INITIALSETUP_LABEL5_LOCATION_X", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_LABEL5_LOCATION_Y {
            get {
                return ResourceManager.GetString("INITIALSETUP_LABEL5_LOCATION_Y", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_LABEL5_SIZE_LENGTH {
            get {
                return ResourceManager.GetString("INITIALSETUP_LABEL5_SIZE_LENGTH", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_LABEL5_SIZE_WIDTH {
            get {
                return ResourceManager.GetString("INITIALSETUP_LABEL5_SIZE_WIDTH", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_LBLCOMPANYNAME {
            get {
                return ResourceManager.GetString("INITIALSETUP_LBLCOMPANYNAME", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_lblFormsAuthUsernameTextLocation_X {
            get {
                return ResourceManager.GetString("INITIALSETUP_lblFormsAuthUsernameTextLocation_X", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_LBLSUBDOMAINDESC {
            get {
                return ResourceManager.GetString("INITIALSETUP_LBLSUBDOMAINDESC", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_LOGIN_TO_MELDARIX {
            get {
                return ResourceManager.GetString("INITIALSETUP_LOGIN_TO_MELDARIX", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_LOGIN_TO_MELDARIX_TEXT {
            get {
                return ResourceManager.GetString("INITIALSETUP_LOGIN_TO_MELDARIX_TEXT", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_MAY_NOT_BE_ALWAYS_CONNECTED {
            get {
                return ResourceManager.GetString("INITIALSETUP_MAY_NOT_BE_ALWAYS_CONNECTED", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_NPIFAVORITE_TEXT {
            get {
                return ResourceManager.GetString("INITIALSETUP_NPIFAVORITE_TEXT", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_NPISHARED_TEXT {
            get {
                return ResourceManager.GetString("INITIALSETUP_NPISHARED_TEXT", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_NPISHARED_TOOLTIP_TEXT {
            get {
                return ResourceManager.GetString("INITIALSETUP_NPISHARED_TOOLTIP_TEXT", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_OPTIMIZE_FOR_OFFLINE_USE {
            get {
                return ResourceManager.GetString("INITIALSETUP_OPTIMIZE_FOR_OFFLINE_USE", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_OPTIMIZE_FOR_ONLINE_USE {
            get {
                return ResourceManager.GetString("INITIALSETUP_OPTIMIZE_FOR_ONLINE_USE", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_PASSWORD {
            get {
                return ResourceManager.GetString("INITIALSETUP_PASSWORD", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_PLEASE_ENTER_EMAIL_ADDR_ASSOCIATE_WITH_SFACCOUNT {
            get {
                return ResourceManager.GetString("INITIALSETUP_PLEASE_ENTER_EMAIL_ADDR_ASSOCIATE_WITH_SFACCOUNT", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_SELECT_A_LOCAL_SYNC_FOLDER {
            get {
                return ResourceManager.GetString("INITIALSETUP_SELECT_A_LOCAL_SYNC_FOLDER", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_SELECT_FOLDERS {
            get {
                return ResourceManager.GetString("INITIALSETUP_SELECT_FOLDERS", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_SELECT_FOLDERS_WHICH_YOU_WOULD_LIKE_TO_SYNC {
            get {
                return ResourceManager.GetString("INITIALSETUP_SELECT_FOLDERS_WHICH_YOU_WOULD_LIKE_TO_SYNC", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_SEND_INSTRUCTIONS {
            get {
                return ResourceManager.GetString("INITIALSETUP_SEND_INSTRUCTIONS", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_SEPARATE_BROWSER_WINDOW {
            get {
                return ResourceManager.GetString("INITIALSETUP_SEPARATE_BROWSER_WINDOW", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_SETUP_SUCCESSFUL {
            get {
                return ResourceManager.GetString("INITIALSETUP_SETUP_SUCCESSFUL", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_SHARED_WITH_ME {
            get {
                return ResourceManager.GetString("INITIALSETUP_SHARED_WITH_ME", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_MELDARIX_SYNC {
            get {
                return ResourceManager.GetString("INITIALSETUP_MELDARIX_SYNC", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_SUBDOMAIN {
            get {
                return ResourceManager.GetString("INITIALSETUP_SUBDOMAIN", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_SYNC_CONFIGURATION {
            get {
                return ResourceManager.GetString("INITIALSETUP_SYNC_CONFIGURATION", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_SYNC_LOCATION {
            get {
                return ResourceManager.GetString("INITIALSETUP_SYNC_LOCATION", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_THAT_ARE_ALWAYS_CONNECTED_TO_INTERNET {
            get {
                return ResourceManager.GetString("INITIALSETUP_THAT_ARE_ALWAYS_CONNECTED_TO_INTERNET", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_THE_MELDARIX_ACCOUNT_THAT_YOU_HAVE_SPECIFIED_REQUIRES_WEBBASED_AUTH {
            get {
                return ResourceManager.GetString("INITIALSETUP_THE_MELDARIX_ACCOUNT_THAT_YOU_HAVE_SPECIFIED_REQUIRES_WEBBAS" +
                        "ED_AUTH", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_THIS_EMAIL_ADDRESS_IS_ASSOCIATED_WITH_MORE_THAN_ONE_SFACCOUNT_SELECT {
            get {
                return ResourceManager.GetString("INITIALSETUP_THIS_EMAIL_ADDRESS_IS_ASSOCIATED_WITH_MORE_THAN_ONE_SFACCOUNT" +
                        "_SELECT", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_THIS_SHOULD_BE_A_PIECE_OF_DESCRIPTIVE_TEXT_ABOUT_THIS_PAGE {
            get {
                return ResourceManager.GetString("INITIALSETUP_THIS_SHOULD_BE_A_PIECE_OF_DESCRIPTIVE_TEXT_ABOUT_THIS_PAGE", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_TIP_ACCESS_ALL_YOUR_SYNCED_FILES_IN_SF_FAVORITES_FOLDER {
            get {
                return ResourceManager.GetString("INITIALSETUP_TIP_ACCESS_ALL_YOUR_SYNCED_FILES_IN_SF_FAVORITES_FOLDER", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_TIP_CONFIG_SYNC_SETTINGS_FROM_NOTIFICATION_AREA {
            get {
                return ResourceManager.GetString("INITIALSETUP_TIP_CONFIG_SYNC_SETTINGS_FROM_NOTIFICATION_AREA", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_TIP_SELECT_AN_EMPTY_FOLDER {
            get {
                return ResourceManager.GetString("INITIALSETUP_TIP_SELECT_AN_EMPTY_FOLDER", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_TIP_VIEW_SYNC_STATUS_OF_YOUR_ITEMS_IN_MELDARIX_FOLDER {
            get {
                return ResourceManager.GetString("INITIALSETUP_TIP_VIEW_SYNC_STATUS_OF_YOUR_ITEMS_IN_MELDARIX_FOLDER", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_TIP_YOU_CAN_ALSO_CONFIGURE_SYNC_SETTINGS_VIA_CONTROL_PANEL {
            get {
                return ResourceManager.GetString("INITIALSETUP_TIP_YOU_CAN_ALSO_CONFIGURE_SYNC_SETTINGS_VIA_CONTROL_PANEL", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_TO_BE_USED_CLICK_BUTTON_BEGIN_AUTHENTICATION_PROCESS {
            get {
                return ResourceManager.GetString("INITIALSETUP_TO_BE_USED_CLICK_BUTTON_BEGIN_AUTHENTICATION_PROCESS", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_USERNAME {
            get {
                return ResourceManager.GetString("INITIALSETUP_USERNAME", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_WE_WERE_UNABLE_TO_FIND_AN_ACCOUNT_WHICH_IS_SUPPORTED_BY_THIS_VERSION_OF_MELDARIX {
            get {
                return ResourceManager.GetString("INITIALSETUP_WE_WERE_UNABLE_TO_FIND_AN_ACCOUNT_WHICH_IS_SUPPORTED_BY_THIS" +
                        "_VERSION_OF_MELDARIX", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_YOU_CAN_ACCESS_SYNCED_FILES_ON_THIS_COMPUTER_SECURELY_FROM_ANYWHERE {
            get {
                return ResourceManager.GetString("INITIALSETUP_YOU_CAN_ACCESS_SYNCED_FILES_ON_THIS_COMPUTER_SECURELY_FROM_AN" +
                        "YWHERE", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_YOUR_WORK_COMPUTER_FOR_DETAILS_SEE_SETUP_INSTRUCTION_IN_EMAIL_INBOX {
            get {
                return ResourceManager.GetString("INITIALSETUP_YOUR_WORK_COMPUTER_FOR_DETAILS_SEE_SETUP_INSTRUCTION_IN_EMAIL" +
                        "_INBOX", resourceCulture);
            }
        }
        
        internal static string InitialSetupCancelWarning {
            get {
                return ResourceManager.GetString("InitialSetupCancelWarning", resourceCulture);
            }
        }
        
        internal static string InvalidAccountIndex {
            get {
                return ResourceManager.GetString("InvalidAccountIndex", resourceCulture);
            }
        }
        
        internal static string InvalidAccountName {
            get {
                return ResourceManager.GetString("InvalidAccountName", resourceCulture);
            }
        }
        
        internal static string InvalidCommandOption {
            get {
                return ResourceManager.GetString("InvalidCommandOption", resourceCulture);
            }
        }
        
        internal static string InvalidEmail {
            get {
                return ResourceManager.GetString("InvalidEmail", resourceCulture);
            }
        }
        
        internal static string KilobyteAbr {
            get {
                return ResourceManager.GetString("KilobyteAbr", resourceCulture);
            }
        }
        
        internal static string LibraryName {
            get {
                return ResourceManager.GetString("LibraryName", resourceCulture);
            }
        }
        
        internal static string LocationCannotBeUsed {
            get {
                return ResourceManager.GetString("LocationCannotBeUsed", resourceCulture);
            }
        }
        
        internal static string LocationCouldNotBeCreated {
            get {
                return ResourceManager.GetString("LocationCouldNotBeCreated", resourceCulture);
            }
        }
        
        internal static string LocationIsInvalid {
            get {
                return ResourceManager.GetString("LocationIsInvalid", resourceCulture);
            }
        }
        
        internal static string LocationResidesInSystemPath {
            get {
                return ResourceManager.GetString("LocationResidesInSystemPath", resourceCulture);
            }
        }
        
        internal static string MAINFORM_RES_SYNCING {
            get {
                return ResourceManager.GetString("MAINFORM_RES_SYNCING", resourceCulture);
            }
        }
        
        internal static string MAINFORM_STR_SYNCHRONIZATIONENDED {
            get {
                return ResourceManager.GetString("MAINFORM_STR_SYNCHRONIZATIONENDED", resourceCulture);
            }
        }
        
        internal static string MAINFORM_STR_SYNCHRONIZING {
            get {
                return ResourceManager.GetString("MAINFORM_STR_SYNCHRONIZING", resourceCulture);
            }
        }
        
        internal static string MegabyteAbr {
            get {
                return ResourceManager.GetString("MegabyteAbr", resourceCulture);
            }
        }
        
        internal static string MergeFolderQuestion {
            get {
                return ResourceManager.GetString("MergeFolderQuestion", resourceCulture);
            }
        }
        
        internal static string MultipleAccountsInfoBoxText {
            get {
                return ResourceManager.GetString("MultipleAccountsInfoBoxText", resourceCulture);
            }
        }
        
        internal static string NeedsCredentialsReset {
            get {
                return ResourceManager.GetString("NeedsCredentialsReset", resourceCulture);
            }
        }
        
        internal static string NetworkUnavailable {
            get {
                return ResourceManager.GetString("NetworkUnavailable", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap no_favorites_image {
            get {
                object obj = ResourceManager.GetObject("no_favorites_image", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string NoAccountsForUserName {
            get {
                return ResourceManager.GetString("NoAccountsForUserName", resourceCulture);
            }
        }
        
        internal static string NoAccountsForUserName1 {
            get {
                return ResourceManager.GetString("NoAccountsForUserName1", resourceCulture);
            }
        }
        
        internal static string NoConnectivity {
            get {
                return ResourceManager.GetString("NoConnectivity", resourceCulture);
            }
        }
        
        internal static string NoJobsCantCompleteWizard {
            get {
                return ResourceManager.GetString("NoJobsCantCompleteWizard", resourceCulture);
            }
        }
        
        internal static string NoJobsConfigured {
            get {
                return ResourceManager.GetString("NoJobsConfigured", resourceCulture);
            }
        }
        
        internal static string NonWasabiError {
            get {
                return ResourceManager.GetString("NonWasabiError", resourceCulture);
            }
        }
        
        internal static string NoSupportedAccount {
            get {
                return ResourceManager.GetString("NoSupportedAccount", resourceCulture);
            }
        }
        
        internal static string NoSyncJobsAvailable {
            get {
                return ResourceManager.GetString("NoSyncJobsAvailable", resourceCulture);
            }
        }
        
        internal static string NotFixedDrive {
            get {
                return ResourceManager.GetString("NotFixedDrive", resourceCulture);
            }
        }
        
        internal static string NotFixedDriveInfoBoxMessage {
            get {
                return ResourceManager.GetString("NotFixedDriveInfoBoxMessage", resourceCulture);
            }
        }
        
        internal static string OfflineDirectoryCanNotBeSyncRoot {
            get {
                return ResourceManager.GetString("OfflineDirectoryCanNotBeSyncRoot", resourceCulture);
            }
        }
        
        internal static string OneFileSyncProgressEndNotification {
            get {
                return ResourceManager.GetString("OneFileSyncProgressEndNotification", resourceCulture);
            }
        }
        
        internal static string OnlyEmployeeSupported {
            get {
                return ResourceManager.GetString("OnlyEmployeeSupported", resourceCulture);
            }
        }
        
        internal static string OpenOrSubmitLogs {
            get {
                return ResourceManager.GetString("OpenOrSubmitLogs", resourceCulture);
            }
        }
        
        internal static string PasswordDialogHeading {
            get {
                return ResourceManager.GetString("PasswordDialogHeading", resourceCulture);
            }
        }
        
        internal static string PasswordDialogTitle {
            get {
                return ResourceManager.GetString("PasswordDialogTitle", resourceCulture);
            }
        }
        
        internal static string PasswordReset_FormsAuthSuccessful {
            get {
                return ResourceManager.GetString("PasswordReset_FormsAuthSuccessful", resourceCulture);
            }
        }
        
        internal static string PasswordReset_LoginFailed {
            get {
                return ResourceManager.GetString("PasswordReset_LoginFailed", resourceCulture);
            }
        }
        
        internal static string PasswordReset_SyncNotEnabled {
            get {
                return ResourceManager.GetString("PasswordReset_SyncNotEnabled", resourceCulture);
            }
        }
        
        internal static string PersonalFolderMigrationFailedException {
            get {
                return ResourceManager.GetString("PersonalFolderMigrationFailedException", resourceCulture);
            }
        }
        
        internal static string PersonalFolderMigrationFailedFileInUse {
            get {
                return ResourceManager.GetString("PersonalFolderMigrationFailedFileInUse", resourceCulture);
            }
        }
        
        internal static string PersonalFolderMigrationFailedPathTooLong {
            get {
                return ResourceManager.GetString("PersonalFolderMigrationFailedPathTooLong", resourceCulture);
            }
        }
        
        internal static string PersonalFolderMigrationFailureArticle {
            get {
                return ResourceManager.GetString("PersonalFolderMigrationFailureArticle", resourceCulture);
            }
        }
        
        internal static string PersonalFolderMigrationFailureTitle {
            get {
                return ResourceManager.GetString("PersonalFolderMigrationFailureTitle", resourceCulture);
            }
        }
        
        internal static string PreferencesError_General {
            get {
                return ResourceManager.GetString("PreferencesError_General", resourceCulture);
            }
        }
        
        internal static string PreferencesError_LogonFailed {
            get {
                return ResourceManager.GetString("PreferencesError_LogonFailed", resourceCulture);
            }
        }
        
        internal static string PreferencesError_NetworkError {
            get {
                return ResourceManager.GetString("PreferencesError_NetworkError", resourceCulture);
            }
        }
        
        internal static string PreferencesError_SyncDisabled {
            get {
                return ResourceManager.GetString("PreferencesError_SyncDisabled", resourceCulture);
            }
        }
        
        internal static string PreferencesErrorBase {
            get {
                return ResourceManager.GetString("PreferencesErrorBase", resourceCulture);
            }
        }
        
        internal static System.Drawing.Icon product_icon {
            get {
                object obj = ResourceManager.GetObject("product_icon", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static string ProductName {
            get {
                return ResourceManager.GetString("ProductName", resourceCulture);
            }
        }
        
        internal static string ReadOnlyDirectoryCanNotBeSyncRoot {
            get {
                return ResourceManager.GetString("ReadOnlyDirectoryCanNotBeSyncRoot", resourceCulture);
            }
        }
        
        internal static string RegistryPath {
            get {
                return ResourceManager.GetString("RegistryPath", resourceCulture);
            }
        }
        
        internal static string RelativePathNotAllowed {
            get {
                return ResourceManager.GetString("RelativePathNotAllowed", resourceCulture);
            }
        }
        
        internal static string SamlNotSupported {
            get {
                return ResourceManager.GetString("SamlNotSupported", resourceCulture);
            }
        }
        
        internal static string SavingData {
            get {
                return ResourceManager.GetString("SavingData", resourceCulture);
            }
        }
        
        internal static string SelectAccount {
            get {
                return ResourceManager.GetString("SelectAccount", resourceCulture);
            }
        }
        
        internal static string SelectAtLeastOneFolderForSync {
            get {
                return ResourceManager.GetString("SelectAtLeastOneFolderForSync", resourceCulture);
            }
        }
        
        internal static string SelectedFolderPathTooLong {
            get {
                return ResourceManager.GetString("SelectedFolderPathTooLong", resourceCulture);
            }
        }
        
        internal static string SetingsFormModelStringYouCurrentlyDoNotHaveAPersonalFolderAssignedToYou {
            get {
                return ResourceManager.GetString("SetingsFormModelStringYouCurrentlyDoNotHaveAPersonalFolderAssignedToYou", resourceCulture);
            }
        }
        
        internal static string SETTINGSFORM_EUSAURL {
            get {
                return ResourceManager.GetString("SETTINGSFORM_EUSAURL", resourceCulture);
            }
        }
        
        internal static string settingsFormCopyright {
            get {
                return ResourceManager.GetString("settingsFormCopyright", resourceCulture);
            }
        }
        
        internal static string SettingsFormModelStringYourPersonalFolderIsCurrentlyBeingSynchronizedAt {
            get {
                return ResourceManager.GetString("SettingsFormModelStringYourPersonalFolderIsCurrentlyBeingSynchronizedAt", resourceCulture);
            }
        }
        
        internal static string settingsFormVersion {
            get {
                return ResourceManager.GetString("settingsFormVersion", resourceCulture);
            }
        }
        
        internal static string SetupFailedFolderGetChildrenDisplay {
            get {
                return ResourceManager.GetString("SetupFailedFolderGetChildrenDisplay", resourceCulture);
            }
        }
        
        internal static string SharedFolderNameSuffix {
            get {
                return ResourceManager.GetString("SharedFolderNameSuffix", resourceCulture);
            }
        }
        
        internal static string SharedFolderRootRenamed {
            get {
                return ResourceManager.GetString("SharedFolderRootRenamed", resourceCulture);
            }
        }
        
        internal static System.Drawing.Icon meldarix_normal {
            get {
                object obj = ResourceManager.GetObject("meldarix_normal", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon meldarix_paused {
            get {
                object obj = ResourceManager.GetObject("meldarix_paused", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon meldarix_sync {
            get {
                object obj = ResourceManager.GetObject("meldarix_sync", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon meldarix_warning {
            get {
                object obj = ResourceManager.GetObject("meldarix_warning", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static string MeldaRixLinkDescription {
            get {
                return ResourceManager.GetString("MeldaRixLinkDescription", resourceCulture);
            }
        }
        
        internal static string SoftwareUpdate {
            get {
                return ResourceManager.GetString("SoftwareUpdate", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap star {
            get {
                object obj = ResourceManager.GetObject("star", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string SubdomainPageIntro {
            get {
                return ResourceManager.GetString("SubdomainPageIntro", resourceCulture);
            }
        }
        
        internal static string SyncConfigured {
            get {
                return ResourceManager.GetString("SyncConfigured", resourceCulture);
            }
        }
        
        internal static string SyncConfiguredFailToOpenWebsite {
            get {
                return ResourceManager.GetString("SyncConfiguredFailToOpenWebsite", resourceCulture);
            }
        }
        
        internal static string SyncDisabledMessage {
            get {
                return ResourceManager.GetString("SyncDisabledMessage", resourceCulture);
            }
        }
        
        internal static string SyncDisabledTitle {
            get {
                return ResourceManager.GetString("SyncDisabledTitle", resourceCulture);
            }
        }
        
        internal static string SyncEngineNotRunningWouldYouListToStartIt {
            get {
                return ResourceManager.GetString("SyncEngineNotRunningWouldYouListToStartIt", resourceCulture);
            }
        }
        
        internal static string SyncNotSupported {
            get {
                return ResourceManager.GetString("SyncNotSupported", resourceCulture);
            }
        }
        
        internal static string SyncNotSupportedAdmin {
            get {
                return ResourceManager.GetString("SyncNotSupportedAdmin", resourceCulture);
            }
        }
        
        internal static string SyncProgressEndNotification {
            get {
                return ResourceManager.GetString("SyncProgressEndNotification", resourceCulture);
            }
        }
        
        internal static string SyncRootNestedError {
            get {
                return ResourceManager.GetString("SyncRootNestedError", resourceCulture);
            }
        }
        
        internal static string SYNCSERVICECONFIGURATION_NOT_SET {
            get {
                return ResourceManager.GetString("SYNCSERVICECONFIGURATION_NOT_SET", resourceCulture);
            }
        }
        
        internal static string SYNCSERVICECONFIGURATION_SHARED_BY_1 {
            get {
                return ResourceManager.GetString("SYNCSERVICECONFIGURATION_SHARED_BY_1", resourceCulture);
            }
        }
        
        internal static string SYNCSERVICECONFIGURATION_SHARED_BY_12 {
            get {
                return ResourceManager.GetString("SYNCSERVICECONFIGURATION_SHARED_BY_12", resourceCulture);
            }
        }
        
        internal static string TaskbarNotificationToolTip {
            get {
                return ResourceManager.GetString("TaskbarNotificationToolTip", resourceCulture);
            }
        }
        
        internal static string TrayIconIdleLabel {
            get {
                return ResourceManager.GetString("TrayIconIdleLabel", resourceCulture);
            }
        }
        
        internal static string TrayIconNoJobsLabel {
            get {
                return ResourceManager.GetString("TrayIconNoJobsLabel", resourceCulture);
            }
        }
        
        internal static string TrayIconPausedJobsLabel {
            get {
                return ResourceManager.GetString("TrayIconPausedJobsLabel", resourceCulture);
            }
        }
        
        internal static string TrayIconSyncingLabel {
            get {
                return ResourceManager.GetString("TrayIconSyncingLabel", resourceCulture);
            }
        }
        
        internal static string TrayIconWarningLabel {
            get {
                return ResourceManager.GetString("TrayIconWarningLabel", resourceCulture);
            }
        }
        
        internal static string UnableToAddJobException {
            get {
                return ResourceManager.GetString("UnableToAddJobException", resourceCulture);
            }
        }
        
        internal static string UnableToConnect {
            get {
                return ResourceManager.GetString("UnableToConnect", resourceCulture);
            }
        }
        
        internal static string UnableToCreateDirectoryError {
            get {
                return ResourceManager.GetString("UnableToCreateDirectoryError", resourceCulture);
            }
        }
        
        internal static string UnableToFindRootJob {
            get {
                return ResourceManager.GetString("UnableToFindRootJob", resourceCulture);
            }
        }
        
        internal static string UnableToGetJobsForUserException {
            get {
                return ResourceManager.GetString("UnableToGetJobsForUserException", resourceCulture);
            }
        }
        
        internal static string UnableToGetUsersException {
            get {
                return ResourceManager.GetString("UnableToGetUsersException", resourceCulture);
            }
        }
        
        internal static string UnableToRemoveJobException {
            get {
                return ResourceManager.GetString("UnableToRemoveJobException", resourceCulture);
            }
        }
        
        internal static string UnableToSetFullControlPermissions {
            get {
                return ResourceManager.GetString("UnableToSetFullControlPermissions", resourceCulture);
            }
        }
        
        internal static string UnknownError {
            get {
                return ResourceManager.GetString("UnknownError", resourceCulture);
            }
        }
        
        internal static string UnlinkAccountConfirmation {
            get {
                return ResourceManager.GetString("UnlinkAccountConfirmation", resourceCulture);
            }
        }
        
        internal static string Update_Ballon_Message {
            get {
                return ResourceManager.GetString("Update_Ballon_Message", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap user {
            get {
                object obj = ResourceManager.GetObject("user", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap users {
            get {
                object obj = ResourceManager.GetObject("users", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string UseThisAnyway {
            get {
                return ResourceManager.GetString("UseThisAnyway", resourceCulture);
            }
        }
        
        internal static string WhatsNewWebPage {
            get {
                return ResourceManager.GetString("WhatsNewWebPage", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap wizard_step1 {
            get {
                object obj = ResourceManager.GetObject("wizard_step1", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap wizard_step2 {
            get {
                object obj = ResourceManager.GetObject("wizard_step2", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap wizard_step4 {
            get {
                object obj = ResourceManager.GetObject("wizard_step4", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap wizard_step5 {
            get {
                object obj = ResourceManager.GetObject("wizard_step5", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
    }
}
