using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Obrotro.MeldaRix.GarsaVan.Events.Models.State.Authentication;
using Obrotro.MeldaRixSync.Dashboard.Views.Dialogs.Password;
using Obrotro.MeldaRixSync.Monitor.ConfigUI;
using SyncCommon.Settings;
using Xunit;

namespace SyncTests
{
    /// <summary>
    /// The re-sign-in dialog as the tray form opens it. Mono's browser control shows no pages, so
    /// the test plays the browser's part: it reaches the sign-in pages' finish address with a code
    /// that the sign-in service issued.
    /// </summary>
    public class ReSignInTests
    {
        /// <summary>
        /// Runs the dialog on the UI thread, signs in as userName through the web sign-in
        /// and returns the dialog's state once it has closed or shows its status.
        /// </summary>
        private static string SignInThroughTheDialog(SignedInCloud cloud, string userName, out bool closed, Action whileOpen = null)
        {
            PasswordReset dialog = null;
            try
            {
                UiThread.Invoke(() => new PasswordResetForm(cloud.Events).LaunchPasswordReset(cloud.Authentication, cloud.ClientProvider, false));
                dialog = UiThread.Invoke(() => Application.OpenForms.OfType<PasswordReset>().Single());
                var browser = (WebBrowser)typeof(PasswordReset).GetField("webpopBrowser", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
                // The status line is the one label the dialog does not name.
                var status = dialog.Controls.OfType<Label>().First(l => l.Name == string.Empty);
                Assert.True(WaitUntil(() => UiThread.Invoke(() => browser.Visible)), "the dialog did not start the web sign-in");

                var code = cloud.Store.IssueAuthorizationCode("acme", userName);
                var finish = new Uri(string.Format("https://secure.{0}/oauth/oauthcomplete.aspx?code={1}&subdomain={2}&appcp={0}",
                    code.ApplicationControlPlane, code.Code, code.Subdomain));
                var onNavigated = typeof(WebBrowser).GetMethod("OnNavigated", BindingFlags.NonPublic | BindingFlags.Instance);
                UiThread.Invoke(() => onNavigated.Invoke(browser, new object[] { new WebBrowserNavigatedEventArgs(finish) }));

                WaitUntil(() => UiThread.Invoke(() => dialog.IsDisposed || status.Text != Obrotro.MeldaRixSync.Config.UI.Properties.Resources.AuthPage_WebpopLoginInProgress));
                var text = UiThread.Invoke(() => status.Text);
                if (whileOpen != null)
                {
                    whileOpen();
                    WaitUntil(() => UiThread.Invoke(() => dialog.IsDisposed));
                }
                closed = UiThread.Invoke(() => dialog.IsDisposed);
                return text;
            }
            finally
            {
                UiThread.Invoke(() =>
                {
                    if (dialog != null && !dialog.IsDisposed)
                    {
                        dialog.Close();
                    }
                });
            }
        }

        private static bool WaitUntil(Func<bool> condition)
        {
            return Wait.Until(condition, 30);
        }

        [Fact]
        public void ASignInOfTheConfiguredUserSavesItsTokenAndGivesAWorkingClient()
        {
            using (var cloud = new SignedInCloud())
            {
                Settings.User.UserName = "ann@acme.test";
                Settings.User.AccountId = cloud.Store.Account.Id;

                bool closed;
                SignInThroughTheDialog(cloud, null, out closed);

                Assert.True(closed);
                Assert.Equal("ann@acme.test", Settings.User.UserName);
                var token = JObject.Parse(Settings.User.Token);
                Assert.NotEqual((string)JObject.Parse(cloud.InitialToken)["access_token"], (string)token["access_token"]);
                global::MeldaRix.Api.Client.IInternalMeldaRixClient client;
                Assert.True(cloud.ClientProvider.TryGet(out client));
                Assert.Equal(cloud.Store.Account.UserId, client.Users.Get("").Execute().Id);
            }
        }

        /// <summary>
        /// The dialog stays open with its failure until the user is signed in some other way.
        /// </summary>
        [Fact]
        public void ASignInOfAnotherUserIsRefusedAndLeavesTheConfiguredUser()
        {
            using (var cloud = new SignedInCloud())
            {
                Settings.User.UserName = "ann@acme.test";
                Settings.User.AccountId = cloud.Store.Account.Id;

                bool closed;
                var status = SignInThroughTheDialog(cloud, "bob@acme.test", out closed,
                    () => cloud.Events.Publish(new MeldaRixUserAuthenticatedEvent()));

                Assert.True(closed);
                Assert.Equal(Obrotro.MeldaRixSync.Config.UI.Properties.Resources.AuthPage_LoginFailed, status);
                Assert.Equal("ann@acme.test", Settings.User.UserName);
                Assert.Equal(cloud.Store.Account.UserId, Settings.User.UserId);
            }
        }
    }
}
