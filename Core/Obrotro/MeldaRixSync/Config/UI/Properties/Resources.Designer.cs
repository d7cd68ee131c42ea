#pragma warning disable 1591

namespace Obrotro.MeldaRixSync.Config.UI.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Obrotro.MeldaRixSync.Config.UI.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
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
        
        internal static string ErrorDeletingJob {
            get {
                return ResourceManager.GetString("ErrorDeletingJob", resourceCulture);
            }
        }
        
        internal static string FailToAuthenticate {
            get {
                return ResourceManager.GetString("FailToAuthenticate", resourceCulture);
            }
        }
        
        internal static string FailToConnectToMeldaRixAskForProxy {
            get {
                return ResourceManager.GetString("FailToConnectToMeldaRixAskForProxy", resourceCulture);
            }
        }
        
        internal static string FailToCreateFolder {
            get {
                return ResourceManager.GetString("FailToCreateFolder", resourceCulture);
            }
        }
        
        internal static string FailToFindHomeDirectory {
            get {
                return ResourceManager.GetString("FailToFindHomeDirectory", resourceCulture);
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
        
        internal static string INITIALSETUP_OBROTRO_MELDARIX_SYNC_SETUP {
            get {
                return ResourceManager.GetString("INITIALSETUP_OBROTRO_MELDARIX_SYNC_SETUP", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_COMPANY {
            get {
                return ResourceManager.GetString("INITIALSETUP_COMPANY", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_EMAIL {
            get {
                return ResourceManager.GetString("INITIALSETUP_EMAIL", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_ENTER_MYCOMPANY_AS_YOUR_ACCOUNT_NAME {
            get {
                return ResourceManager.GetString("INITIALSETUP_ENTER_MYCOMPANY_AS_YOUR_ACCOUNT_NAME", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_ENTER_THE_PASSWORD_ASSOCIATED_WITH_YOUR_MELDARIX_ACCOUNT {
            get {
                return ResourceManager.GetString("INITIALSETUP_ENTER_THE_PASSWORD_ASSOCIATED_WITH_YOUR_MELDARIX_ACCOUNT", resourceCulture);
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
        
        internal static string INITIALSETUP_EXAMPLE_ENTER_MYCONPANY_MELDARIX_COM {
            get {
                return ResourceManager.GetString("INITIALSETUP_EXAMPLE_ENTER_MYCONPANY_MELDARIX_COM", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_FILE_SYNC_TOOL_SETUP_IS_UNABLE_TO_CONTINUE {
            get {
                return ResourceManager.GetString("INITIALSETUP_FILE_SYNC_TOOL_SETUP_IS_UNABLE_TO_CONTINUE", resourceCulture);
            }
        }

        internal static string INITIALSETUP_FILES_WILL_BE_DOWNLOADED_ON_DEMAND_IDEAL_FOR_XENDESKTOP_DEPLOYMENTS_OR_MACHINES {
            get {
                return ResourceManager.GetString("INITIALSETUP_FILES_WILL_BE_DOWNLOADED_ON_DEMAND_IDEAL_FOR_XENDESKTOP_DEPLOYMENTS_OR_MACHINES", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_FILES_WILL_BE_DOWNLOADED_TO_YOUR_MACHINE_THIS_IS_IDEAL_FOR_LAPTOP_OR_MACHINES {
            get {
                return ResourceManager.GetString("INITIALSETUP_FILES_WILL_BE_DOWNLOADED_TO_YOUR_MACHINE_THIS_IS_IDEAL_FOR_LAPTOP_OR_MACHINES", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_FOR_YOUR_MELDARIX_USERNAME_EMAIL_LOGINUSERNAME {
            get {
                return ResourceManager.GetString("INITIALSETUP_FOR_YOUR_MELDARIX_USERNAME_EMAIL_LOGINUSERNAME", resourceCulture);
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
        
        internal static string INITIALSETUP_MAY_NOT_BE_ALWAYS_CONNECTED {
            get {
                return ResourceManager.GetString("INITIALSETUP_MAY_NOT_BE_ALWAYS_CONNECTED", resourceCulture);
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
                return ResourceManager.GetString("INITIALSETUP_THE_MELDARIX_ACCOUNT_THAT_YOU_HAVE_SPECIFIED_REQUIRES_WEBBASED_AUTH", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_THIS_EMAIL_ADDRESS_IS_ASSOCIATED_WITH_MORE_THAN_ONE_SFACCOUNT_SELECT {
            get {
                return ResourceManager.GetString("INITIALSETUP_THIS_EMAIL_ADDRESS_IS_ASSOCIATED_WITH_MORE_THAN_ONE_SFACCOUNT_SELECT", resourceCulture);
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
                return ResourceManager.GetString("INITIALSETUP_WE_WERE_UNABLE_TO_FIND_AN_ACCOUNT_WHICH_IS_SUPPORTED_BY_THIS_VERSION_OF_MELDARIX", resourceCulture);
            }
        }
        
        internal static string INITIALSETUP_YOU_CAN_ACCESS_SYNCED_FILES_ON_THIS_COMPUTER_SECURELY_FROM_ANYWHERE {
            get {
                return ResourceManager.GetString("INITIALSETUP_YOU_CAN_ACCESS_SYNCED_FILES_ON_THIS_COMPUTER_SECURELY_FROM_ANYWHERE", resourceCulture);
            }
        }

        internal static string INITIALSETUP_YOUR_WORK_COMPUTER_FOR_DETAILS_SEE_SETUP_INSTRUCTION_IN_EMAIL_INBOX {
            get {
                return ResourceManager.GetString("INITIALSETUP_YOUR_WORK_COMPUTER_FOR_DETAILS_SEE_SETUP_INSTRUCTION_IN_EMAIL_INBOX", resourceCulture);
            }
        }
        
        internal static string InitialSetupCancelWarning {
            get {
                return ResourceManager.GetString("InitialSetupCancelWarning", resourceCulture);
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
        
        internal static string MergeFolderQuestion {
            get {
                return ResourceManager.GetString("MergeFolderQuestion", resourceCulture);
            }
        }
        
        internal static global::System.Drawing.Bitmap no_favorites_image {
            get {
                object obj = ResourceManager.GetObject("no_favorites_image", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string NotFixedDrive {
            get {
                return ResourceManager.GetString("NotFixedDrive", resourceCulture);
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
        
        internal static string PasswordReset_SyncNotEnabled {
            get {
                return ResourceManager.GetString("PasswordReset_SyncNotEnabled", resourceCulture);
            }
        }
        
        internal static global::System.Drawing.Icon product_icon {
            get {
                object obj = ResourceManager.GetObject("product_icon", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }
        
        internal static string ProductName {
            get {
                return ResourceManager.GetString("ProductName", resourceCulture);
            }
        }
        
        internal static string RelativePathNotAllowed {
            get {
                return ResourceManager.GetString("RelativePathNotAllowed", resourceCulture);
            }
        }
        
        internal static string SelectedFolderPathIsLongerThanSuggested {
            get {
                return ResourceManager.GetString("SelectedFolderPathIsLongerThanSuggested", resourceCulture);
            }
        }
        
        internal static string SelectedFolderPathTooLong {
            get {
                return ResourceManager.GetString("SelectedFolderPathTooLong", resourceCulture);
            }
        }
        
        internal static string MeldaRixLinkDescription {
            get {
                return ResourceManager.GetString("MeldaRixLinkDescription", resourceCulture);
            }
        }
        
        internal static global::System.Drawing.Bitmap star {
            get {
                object obj = ResourceManager.GetObject("star", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string SyncDisabledTitle {
            get {
                return ResourceManager.GetString("SyncDisabledTitle", resourceCulture);
            }
        }
        
        internal static string UnableToCreateDirectoryError {
            get {
                return ResourceManager.GetString("UnableToCreateDirectoryError", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        internal static global::System.Drawing.Bitmap user {
            get {
                object obj = ResourceManager.GetObject("user", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        internal static global::System.Drawing.Bitmap users {
            get {
                object obj = ResourceManager.GetObject("users", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        internal static global::System.Drawing.Bitmap wizard_step1 {
            get {
                object obj = ResourceManager.GetObject("wizard_step1", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        internal static global::System.Drawing.Bitmap wizard_step2 {
            get {
                object obj = ResourceManager.GetObject("wizard_step2", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        internal static global::System.Drawing.Bitmap wizard_step4 {
            get {
                object obj = ResourceManager.GetObject("wizard_step4", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        internal static global::System.Drawing.Bitmap wizard_step5 {
            get {
                object obj = ResourceManager.GetObject("wizard_step5", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
    }
}
