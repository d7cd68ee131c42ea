/*
 * Modal WinForms dialog that re-authenticates the stored user. It hands control to an
 * AuthenticationFormModel, which reports back through the IAuthenticationForm callbacks for silent
 * SAML, SAML progress, webpop and token arrival. The constructor snapshots the previous user name,
 * account id and user id from Settings.User. When a token arrives, PopulateSessionValues loads the
 * current user, fills in any missing stored ids and rejects a different user. Then the OK path
 * saves username, subdomain and Tld back to settings. The dialog returns OK only when a token was
 * set and saving succeeded. In sync-not-enabled mode no authentication starts and OK closes with
 * Cancel.
 */
#region

using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Obrotro.MeldaRix.Sync.Authentication;
using Obrotro.MeldaRixSync.Config.UI.Properties;
using Obrotro.Sync.Service.Authentication;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using JalvaRa.Diagnostics;
using SyncCommon;
using SyncCommon.Settings;
using Settings = SyncCommon.Settings.Settings;

#endregion

namespace Obrotro.MeldaRixSync.Monitor.ConfigUI
{
    public class PasswordReset : Form, IAuthenticationForm
    {
        #region Fields

        /// <summary>
        /// Drives the authentication flow and calls this form back through IAuthenticationForm.
        /// </summary>
        private AuthenticationFormModel _authFormModel;
        private ISyncAuthenticationService _authService;
        private IMeldaRixClientProvider _sfClientProvider;

        /// <summary>
        /// Snapshot of the configured identity taken in the constructor. The ids may be filled in
        /// later by InitializeCurrentUserIdAndAccountIdIfNeeded when they were empty.
        /// </summary>
        private string _previousAuthenticatedUserId;
        private string _previousAuthenticatedSfUsername;
        private string _previousAuthenticatedAccountId;

        /// <summary>
        /// Filled by PopulateSessionValues from the current-user API call. Username, account and
        /// type are assigned only after all identity checks pass, and SaveSuccessfulCredentials
        /// requires the first two to be non-empty.
        /// </summary>
        private string _newlyAuthenticatedUserId;
        private string _newlyAuthenticatedSfUsername;
        private string _newlyAuthenticatedAccountId;
        private string _newlyAuthenticatedSfAccount;
        private Obrotro.MeldaRix.ApiV3.ApiCalls.UserType _newlyAuthenticatedUserType;

        /// <summary>
        /// True once a token has been handed to the auth service, and reset by ClearAuth.
        /// buttonOk_Click returns OK only while it is true.
        /// </summary>
        private bool _oAuthTokenSet;
        /// <summary>
        /// Set from the constructor argument and again by SetSyncNotEnabledMode. When true, the
        /// load event does not start authentication and OK always yields Cancel.
        /// </summary>
        private bool _bSyncNotEnabledMode;
        private IContainer components;
        private Button buttonCancel;
        private Button buttonOk;
        private Label lblUserName;
        private TextBox textBoxUserName;
        private Label lblAccount;
        private TextBox textBoxAccount;
        private WebpopBrowser webpopBrowser;
        /// <summary>
        /// Cursor saved by OnBeginApiCall and restored by OnEndApiCall.
        /// </summary>
        private Cursor previousCursor;
        private Label lblAuthStatus;

        #endregion

        #region Properties

        /// <summary>
        /// Initialised to Success in the constructor.
        /// </summary>
        public JalvaRa.SyncEngine.SfResult lastResult { get; private set; }

        #endregion

        #region Constructor

        /// <summary>
        /// The settings are read before the auth settings provider is built, so the model starts
        /// from the stored user name, subdomain and Tld.
        /// </summary>
        public PasswordReset(ISyncAuthenticationService authService, IMeldaRixClientProvider sfClientProvider, bool syncNotEnabledMode)
        {
            _authService = authService;
            _sfClientProvider = sfClientProvider;

            _previousAuthenticatedSfUsername = Settings.User.UserName;
            _previousAuthenticatedAccountId = Settings.User.AccountId;
            _previousAuthenticatedUserId = Settings.User.UserId;

            var authSettingsProvider = AuthSettingsProvider.CreateAuthSettingsProvider(
                _previousAuthenticatedSfUsername,
                Settings.User.Subdomain,
                Settings.User.Tld);

            _authFormModel = new AuthenticationFormModel(this, authSettingsProvider);
            _bSyncNotEnabledMode = syncNotEnabledMode;
            lastResult = JalvaRa.SyncEngine.SfResult.Success;

            // This must run before the text boxes below are touched, because the controls are
            // created here. In sync-not-enabled mode the boxes show "subdomain.tld"; for example,
            // subdomain "sub" and Tld "tld" give "sub.tld".
            InitializeComponent();
            Icon = Resources.product_icon;
            
            if (_bSyncNotEnabledMode)
            {
                textBoxAccount.Text = string.Format("{0}.{1}", Settings.User.Subdomain, Settings.User.Tld);
                textBoxUserName.Text = _previousAuthenticatedSfUsername;

            }
        }

        #endregion

        #region Methods

        private void PasswordReset_Load(object sender, EventArgs e)
        {
            // In sync-not-enabled mode no authentication is ever started, and the dialog only
            // offers OK.
            if (_bSyncNotEnabledMode)
            {
                SetSyncNotEnabledMode();
            }
            else
            {
                // Invoke authentication right after load so that the control refreshes properly
                BeginInvoke((Action) (() => { _authFormModel.DoReauthentication(); }));
            }
        }

        /// <summary>
        /// Cancel is disabled and OK is enabled here, but buttonOk_Click maps OK in this mode to
        /// DialogResult.Cancel.
        /// </summary>
        private void SetSyncNotEnabledMode()
        {
            _bSyncNotEnabledMode = true;
            Text = Resources.SyncDisabledTitle;
            lblAuthStatus.Text = Resources.PasswordReset_SyncNotEnabled;
            buttonOk.Enabled = true;
            buttonCancel.Enabled = false;
        }

        /// <summary>
        /// Called after a successful token and PopulateSessionValues. It returns false when the new
        /// account or username is missing, or when anything throws. The username is written only if
        /// the stored one is empty or differs. The subdomain and Tld are written only when empty,
        /// so existing stored values are kept.
        /// </summary>
        private bool SaveSuccessfulCredentials()
        {
            var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                if (string.IsNullOrEmpty(_newlyAuthenticatedSfAccount))
                {
                    funcTrace.Error("Tried to save credentials, but authenticated account value was not found");
                    return false;
                }

                if (string.IsNullOrEmpty(_newlyAuthenticatedSfUsername))
                {
                    funcTrace.Error("Tried to save credentials, but authenticated username value was not found");
                    return false;
                }

                // The comparison ignores case, so a stored "User" and a new "user" cause no write.
                if (string.IsNullOrEmpty(Settings.User.UserName) ||
                    !string.Equals(_newlyAuthenticatedSfUsername, Settings.User.UserName,
                        StringComparison.OrdinalIgnoreCase))
                {
                    funcTrace.Log(FunctionTraceLevel.Information,
                        string.Format("Saving username to registry '{0}'", _newlyAuthenticatedSfUsername));
                    Settings.User.UserName = _newlyAuthenticatedSfUsername;
                }

                // The token configuration supplies the subdomain and the app control plane. The
                // latter is what gets stored as the Tld.
                _authService.TryGetServiceTokenConfig(out var config);
                
                if (string.IsNullOrEmpty(Settings.User.Subdomain))
                {
                    funcTrace.Log(FunctionTraceLevel.Information,
                        "(Initialize) Saving subdomain to registry '{0}'", config.Subdomain);
                    Settings.User.Subdomain = config.Subdomain;
                }

                if (string.IsNullOrEmpty(Settings.User.Tld))
                {
                    funcTrace.Log(FunctionTraceLevel.Information,
                        "(Initialize) Saving app control plane to registry '{0}'", config.AppControlPlane);

                    Settings.User.Tld = config.AppControlPlane;
                }

                return true;
            }
            catch (Exception ex)
            {
                funcTrace.Error("Exception when trying to save successful credentials: {0}", ex);
                return false;
            }
            finally
            {
                funcTrace.Exit();
            }
        }

        #endregion

        #region UI Events

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            DialogResult = DialogResult.Cancel;
            Close();

            funcTrace.Exit();
        }

        /// <summary>
        /// The button's own DialogResult of OK is applied to the form before Click runs. This
        /// handler then overwrites it, so the form returns OK only when a token is set, the dialog
        /// is not in sync-not-enabled mode, and SaveSuccessfulCredentials returns true.
        /// </summary>
        private void buttonOk_Click(object sender, EventArgs e)
        {
            var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            if (_bSyncNotEnabledMode)
            {
                DialogResult = DialogResult.Cancel;
            }
            else if (_oAuthTokenSet)
            {
                var bSaveSuccessful = SaveSuccessfulCredentials();
                DialogResult = bSaveSuccessful ? DialogResult.OK : DialogResult.Cancel;
            }
            else
            {
                DialogResult = DialogResult.Cancel;
            }

            // Only the log text depends on this. The outcome has already been decided above.
            var result = DialogResult == DialogResult.OK ? "succeeded" : "failed";
            var syncDisabled = _bSyncNotEnabledMode ? "Sync is disabled." : "";
            funcTrace.Log(string.Format("Login {0}. {1}", result, syncDisabled));

            Close();
            funcTrace.Exit();
        }

        #endregion

        #region IAuthenticationForm

        /// <summary>
        /// Runs the whole SAML flow without showing UI, using the Windows default network
        /// credentials. The token is awaited synchronously through Result, so this blocks the
        /// calling thread. The steps run in order: set the token, load the session values, check
        /// the employee type, then save. Any failed step or any exception, including one wrapped by
        /// Result, returns Cancel.
        /// </summary>
        public DialogResult SilentAuthenticateSaml(bool firstTimeAuth)
        {
            var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                // Only one of the two model calls runs, chosen by firstTimeAuth. The out variable
                // declared in the first operand is reused by the second.
                if ((firstTimeAuth && _authFormModel.UseSamlForFirstAuth(out var samlAuthentication)) ||
                    (!firstTimeAuth && _authFormModel.UseSamlForReauth(out samlAuthentication)))
                {
                    var token =
                        samlAuthentication.GetSamlToken(System.Net.CredentialCache.DefaultNetworkCredentials).Result;
                    funcTrace.Log(FunctionTraceLevel.Information, "Received SAML assertion from IDP");

                    _authService.SetOAuthToken(token);
                    _oAuthTokenSet = true;

                    if (!PopulateSessionValues())
                    {
                        funcTrace.Error("Failed to retrieve current user for SAML authentication");
                        return DialogResult.Cancel;
                    }

                    if (!Obrotro.MeldaRixSync.Config.UI.Helper.ValidEmployee(_newlyAuthenticatedUserType))
                    {
                        funcTrace.Error("User is not a valid employee");
                        return DialogResult.Cancel;
                    }

                    if (!SaveSuccessfulCredentials())
                    {
                        funcTrace.Error("Failed to save credentials for SAML authentication");
                        return DialogResult.Cancel;
                    }

                    return DialogResult.OK;
                }

                funcTrace.Log(FunctionTraceLevel.Information,
                    "User is not allowed to perform silent SAML authentication");
                return DialogResult.Cancel;
            }
            catch (Exception exception)
            {
                funcTrace.Error("Exception in SilentAuthenticateSaml: {0}", exception);
                return DialogResult.Cancel;
            }
            finally
            {
                funcTrace.Exit();
            }
        }

        /// <summary>
        /// Removes the token from the auth service and resets the flag, so a later OK click cannot
        /// report success.
        /// </summary>
        private void ClearAuth()
        {
            _authService.ClearOAuthToken();
            _oAuthTokenSet = false;
        }

        /// <summary>
        /// Has no catch, so an API or settings exception propagates to the caller; both callers
        /// catch it. The order matters: first the new ids are stored, then missing stored ids are
        /// adopted from them, and only then are the two compared. Because of this, a first-time
        /// setup passes the same-user check while a different user is rejected.
        /// </summary>
        private bool PopulateSessionValues()
        {
            var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                var sfProvider = new Obrotro.MeldaRix.ApiV3.MeldaRixApiProvider(_sfClientProvider);
                if (!sfProvider.TryGet(JalvaRa.API.ApiUsage.UI, out var sfApi))
                {
                    funcTrace.Error("No Authentication Token");
                    return false;
                }

                // The account is built as "subdomain.appControlPlane" from the token
                // configuration, not from the user record.
                _authService.TryGetServiceTokenConfig(out var config);
                var account = string.Format("{0}.{1}", config.Subdomain, config.AppControlPlane);

                funcTrace.Log(FunctionTraceLevel.Information, "Account {0}", account);

                var currentUserResult = sfApi.ExecuteCall(new Obrotro.MeldaRix.ApiV3.ApiCalls.UserGetCurrentCall());
                if (currentUserResult.IsError)
                {
                    funcTrace.Error("Failed to retrieve current user: {0} {1}", currentUserResult.Error.CodeString,
                        currentUserResult.Error.Message);
                    return false;
                }

                _newlyAuthenticatedUserId = currentUserResult.Value.UserId;
                _newlyAuthenticatedAccountId = currentUserResult.Value.AccountId;

                // A false result here means a stored id was empty and the API returned no id to
                // adopt.
                if (!InitializeCurrentUserIdAndAccountIdIfNeeded())
                {
                    return false;
                }

                if (!ReauthenticatedAsSameUser())
                {
                    funcTrace.Log(FunctionTraceLevel.Information,
                        "Login successful, but user '{0}' (userId '{1}' / accountId '{2}') authenticated as user '{3}' (userId '{4}' / accountId '{5}'). Aborting login.",
                        _previousAuthenticatedSfUsername, _previousAuthenticatedUserId, _previousAuthenticatedAccountId,
                        currentUserResult.Value.UserName, _newlyAuthenticatedUserId, _newlyAuthenticatedAccountId);
                    return false;
                }

                if (string.IsNullOrEmpty(account))
                {
                    funcTrace.Error("Login successful, but no account value received");
                    return false;
                }

                if (string.IsNullOrEmpty(currentUserResult.Value.UserName))
                {
                    funcTrace.Error("Login successful, but no username value received");
                    return false;
                }

                _newlyAuthenticatedSfUsername = currentUserResult.Value.UserName;
                _newlyAuthenticatedSfAccount = account;
                _newlyAuthenticatedUserType = currentUserResult.Value.Type;

                funcTrace.Log(FunctionTraceLevel.Information, "Retrieved current user '{0}'",
                    _newlyAuthenticatedSfUsername);

                return true;
            }
            finally
            {
                funcTrace.Exit();
            }
        }

        /// <summary>
        /// Handles first-time configuration. Each empty stored id is replaced by the newly
        /// authenticated one and written to Settings.User. For example, a stored UserId of "" and a
        /// new one of "u1" make both the field and the setting "u1", so the later same-user check
        /// compares "u1" with "u1". An empty new id where one is needed returns false.
        /// </summary>
        private bool InitializeCurrentUserIdAndAccountIdIfNeeded()
        {
            var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                if (string.IsNullOrEmpty(_previousAuthenticatedUserId))
                {
                    if (string.IsNullOrEmpty(_newlyAuthenticatedUserId))
                    {
                        funcTrace.Error(
                            "(sync update): No userId was associated with current logon; Failed to set ConfiguredUserId");
                        return false;
                    }

                    _previousAuthenticatedUserId = _newlyAuthenticatedUserId;
                    funcTrace.Log(FunctionTraceLevel.Information,
                        "(sync update): Saving configured userId to registry '{0}'", _newlyAuthenticatedUserId);

                    Settings.User.UserId = _newlyAuthenticatedUserId;
                }

                if (string.IsNullOrEmpty(_previousAuthenticatedAccountId))
                {
                    if (string.IsNullOrEmpty(_newlyAuthenticatedAccountId))
                    {
                        funcTrace.Error(
                            "(sync update): No accountId was associated with current logon; Failed to set ConfiguredAccountId");
                        return false;
                    }

                    _previousAuthenticatedAccountId = _newlyAuthenticatedAccountId;
                    funcTrace.Log(FunctionTraceLevel.Information,
                        "(sync update): Saving configured accountId to registry '{0}'",
                        _newlyAuthenticatedAccountId);
                    Settings.User.AccountId = _newlyAuthenticatedAccountId;
                }

                return true;
            }
            catch (Exception ex)
            {
                funcTrace.Error("Exception when trying to save current UserId and AccountId: {0}", ex);
                return false;
            }
            finally
            {
                funcTrace.Exit();
            }
        }

        /// <summary>
        /// Both stored ids must be set, which InitializeCurrentUserIdAndAccountIdIfNeeded ensures
        /// when it succeeds. The comparison is ordinal and ignores case. A null new id compares as
        /// unequal, which counts as a different user.
        /// </summary>
        private bool ReauthenticatedAsSameUser()
        {
            var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            if (string.IsNullOrEmpty(_previousAuthenticatedAccountId) ||
                string.IsNullOrEmpty(_previousAuthenticatedUserId))
            {
                funcTrace.Error(
                    "Configuration Error: previous UserId and AccountId must be set (they are not)");
                return false;
            }

            var isDifferentAccount =
                !_previousAuthenticatedAccountId.Equals(_newlyAuthenticatedAccountId,
                    StringComparison.OrdinalIgnoreCase);
            var isDifferentUser =
                !_previousAuthenticatedUserId.Equals(_newlyAuthenticatedUserId, StringComparison.OrdinalIgnoreCase);

            funcTrace.Exit();

            return !isDifferentAccount && !isDifferentUser;
        }

        /// <summary>
        /// Called by the model when a token is obtained. On success it enables OK and clicks it,
        /// which routes through buttonOk_Click to save credentials and close with OK. On any
        /// failure the status label shows the login failure and the form stays open. The token is
        /// cleared only for webpop logins, or, on an exception, only if it had been set.
        /// </summary>
        public void OnOAuthTokenObtained(OAuthToken token, bool throughWebPop = false)
        {
            var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                using (new Obrotro.MeldaRixSync.Config.UI.WaitCursor())
                {
                    _authService.SetOAuthToken(token);
                    _oAuthTokenSet = true;

                    // PerformClick does nothing on a disabled button, which is why OK is enabled
                    // in the success branch before it is clicked.
                    if (PopulateSessionValues())
                    {
                        if (!Obrotro.MeldaRixSync.Config.UI.Helper.ValidEmployee(_newlyAuthenticatedUserType, true))
                        {
                            // User is not employee-type, abort authentication

                            if (throughWebPop)
                            {
                                ClearAuth();
                            }

                            funcTrace.Error("User is not a valid employee");
                            lblAuthStatus.Text = Resources.AuthPage_LoginFailed;
                        }
                        else
                        {
                            // Authentication SUCCESS

                            buttonOk.Enabled = true; // enable for SAML

                            // Auto-close the dialog using OK so other code knows that authentication succeeded
                            buttonOk.PerformClick();
                        }
                    }
                    else
                    {
                        if (throughWebPop)
                        {
                            ClearAuth();
                        }

                        funcTrace.Error("Failed to retrieve session values with new OAuth token");
                        lblAuthStatus.Text = Resources.AuthPage_LoginFailed;
                    }
                }
            }
            catch (Exception ex)
            {
                if (throughWebPop && _oAuthTokenSet)
                {
                    ClearAuth();
                }

                funcTrace.Error("Exception retrieving session values with new OAuth token: {0}", ex);
            }
            finally
            {
                funcTrace.Exit();
            }
        }
        
        /// <summary>
        /// Shows the browser over the form and returns a Webpop wrapper for the model to drive.
        /// Enter and Esc are detached from OK and Cancel while the login page is up.
        /// </summary>
        public IWebpop ActivateWebpopControl()
        {
            var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                lblAuthStatus.Text = Resources.AuthPage_WebpopLoginInProgress;
                DisableAcceptCancelButtons(); // accept suppressed since webpop is showing a login which looks like the OK button
                webpopBrowser.Visible = true;

                return new Webpop(webpopBrowser);
            }
            finally
            {
                funcTrace.Exit();
            }
        }
        #endregion

        #region IAuthenticationForm

        /// <inheritdoc />
        public void OnWebpopSuccess(OAuthAuthorizationCode authCode)
        {
            var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                // Enter and Esc are mapped back to OK and Cancel, and the account box shows
                // "subdomain.controlPlane" from the authorization code.
                EnableAcceptCancelButtons();
                webpopBrowser.Visible = false;
                textBoxAccount.Text = string.Format("{0}.{1}", authCode.Subdomain, authCode.ApplicationControlPlane);
            }
            finally
            {
                funcTrace.Exit();
            }
        }

        /// <inheritdoc />
        public void OnWebpopFailure(Exception exception)
        {
            var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                // The browser is hidden and the status label is updated before the blocking
                // message box appears.
                lblAuthStatus.Text = Resources.AuthPage_LoginFailed;
                webpopBrowser.Visible = false;

                funcTrace.Error("Webpop authentication failed: {0}", exception);

                ShowFailedLoginMessageBox();
            }
            finally
            {
                funcTrace.Exit();
            }
        }

        #endregion

        private void DisableAcceptCancelButtons()
        {
            // With both cleared, pressing Enter or Esc no longer clicks OK or Cancel, so key
            // presses reach the webpop page.
            AcceptButton = null;
            CancelButton = null;
        }
        
        private void EnableAcceptCancelButtons()
        {
            AcceptButton = buttonOk;
            CancelButton = buttonCancel;
        }

        /// <inheritdoc />
        public void OnSamlBegin()
        {
            var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                // Only the status text changes here; the SAML exchange itself is run by the model.
                lblAuthStatus.Text = Resources.AuthPage_SamlLoginInProgress;
            }
            finally
            {
                funcTrace.Exit();
            }
        }

        /// <inheritdoc />
        public void OnSamlSuccess(SamlAuthenticationResponse samlResult)
        {
            var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                // Shows the account as "subdomain.appControlPlane" from the SAML response.
                textBoxAccount.Text = string.Format("{0}.{1}", samlResult.Subdomain, samlResult.AppControlPlane);
            }
            finally
            {
                funcTrace.Exit();
            }
        }

        /// <inheritdoc />
        public void OnSamlFailure(Exception exception)
        {
            var funcTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                // Only logged here. Per the message, the model continues with webpop after this
                // callback.
                funcTrace.Log(FunctionTraceLevel.Information, "SAML authentication failed, falling back to webpop: {0}",
                    exception);
            }
            finally
            {
                funcTrace.Exit();
            }
        }

        public void ShowFailedLoginMessageBox()
        {
            // Modal error box with the product name as its caption, shown after a webpop failure.
            MessageBox.Show(Resources.FailToAuthenticate, Resources.ProductName, MessageBoxButtons.OK,
                MessageBoxIcon.Hand);
        }

        public void OnBeginApiCall()
        {
            // Saves the current cursor so that OnEndApiCall can restore it after the call.
            previousCursor = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
        }

        public void OnEndApiCall()
        {
            Cursor.Current = previousCursor;
        }

        #region Component Designer

        protected override void Dispose(bool disposing)
        {
            // components is only disposed when it exists, and base.Dispose is called in every
            // case.
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the dialog's controls. The webpop browser is docked to fill the form and starts
        /// hidden. It is added to Controls first, so it sits on top of the other controls when
        /// shown. The account and user text boxes are disabled and serve only as display. OK and
        /// Cancel become the Enter and Esc buttons, and Load is wired to PasswordReset_Load, which
        /// starts authentication.
        /// </summary>
        private void InitializeComponent()
        {
            global::System.ComponentModel.ComponentResourceManager resources =
                new global::System.ComponentModel.ComponentResourceManager(typeof(PasswordReset));
            this.webpopBrowser = new MeldaRix.Sync.Authentication.WebpopBrowser();
            this.lblAuthStatus = new System.Windows.Forms.Label();
            this.lblUserName = new System.Windows.Forms.Label();
            this.textBoxUserName = new System.Windows.Forms.TextBox();
            this.lblAccount = new System.Windows.Forms.Label();
            this.textBoxAccount = new System.Windows.Forms.TextBox();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.buttonOk = new System.Windows.Forms.Button();
            this.SuspendLayout();

            this.webpopBrowser.Location = new System.Drawing.Point(10, 10);
            this.webpopBrowser.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webpopBrowser.Visible = false;

            // LblUserName
            resources.ApplyResources(this.lblUserName, "lblUserName");
            this.lblUserName.Location = new System.Drawing.Point(50, 130);
            this.lblUserName.Name = "lblUserName";
            resources.ApplyResources(this.textBoxUserName, "textBoxUserName");
            this.textBoxUserName.Location = new System.Drawing.Point(50, 150);
            this.textBoxUserName.Name = "textBoxUserName";
            this.textBoxUserName.Enabled = false;

            // lblAccount
            resources.ApplyResources(this.lblAccount, "lblAccount");
            this.lblAccount.Location = new System.Drawing.Point(50, 80);
            this.lblAccount.Name = "lblAccount";
            resources.ApplyResources(this.textBoxAccount, "textBoxAccount");
            this.textBoxAccount.Name = "textBoxAccount";
            this.textBoxAccount.Location = new System.Drawing.Point(50, 100);
            this.textBoxAccount.Enabled = false;

            // lblAuthStatus
            this.lblAuthStatus.Location = new System.Drawing.Point(50, 30);
            this.lblAuthStatus.Font = new System.Drawing.Font("Segoe UI", 12.25F);
            this.lblAuthStatus.Size = new System.Drawing.Size(480, 30);
            this.lblAuthStatus.AutoSize = true;
            this.lblAuthStatus.MaximumSize = new System.Drawing.Size(480, 80);
            // buttonCancel
            this.buttonCancel.DialogResult = global::System.Windows.Forms.DialogResult.Cancel;
            resources.ApplyResources(this.buttonCancel, "buttonCancel");
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new global::System.EventHandler(this.buttonCancel_Click);
            // buttonOk
            this.buttonOk.DialogResult = global::System.Windows.Forms.DialogResult.OK;
            resources.ApplyResources(this.buttonOk, "buttonOk");
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.UseVisualStyleBackColor = true;
            this.buttonOk.Click += new global::System.EventHandler(this.buttonOk_Click);
            // PasswordReset
            this.AcceptButton = this.buttonOk;
            resources.ApplyResources(this, "$this");
            this.ClientSize = new System.Drawing.Size(571, 550);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.CancelButton = this.buttonCancel;
            this.Controls.Add(this.webpopBrowser);
            this.Controls.Add(this.lblAuthStatus);
            this.Controls.Add(this.lblUserName);
            this.Controls.Add(this.textBoxUserName);
            this.Controls.Add(this.lblAccount);
            this.Controls.Add(this.textBoxAccount);
            this.Controls.Add(this.buttonOk);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PasswordReset";
            this.Load += new global::System.EventHandler(this.PasswordReset_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
