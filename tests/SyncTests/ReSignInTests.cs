using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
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
        /// Runs the dialog on a UI thread of its own, signs in as userName through the web sign-in
        /// and returns the dialog's state once it has closed or shows its status.
        /// </summary>
        private static string SignInThroughTheDialog(SignedInCloud cloud, string userName, out bool closed)
        {
            Control ui = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                ui = new Control();
                ui.CreateControl();
                ready.Set();
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();

            PasswordReset dialog = null;
            try
            {
                ui.Invoke((Action)(() => new PasswordResetForm(cloud.Events).LaunchPasswordReset(cloud.Authentication, cloud.ClientProvider, false)));
                dialog = (PasswordReset)ui.Invoke((Func<PasswordReset>)(() => Application.OpenForms.OfType<PasswordReset>().Single()));
                var browser = (WebBrowser)typeof(PasswordReset).GetField("webpopBrowser", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
                // The status line is the one label the dialog does not name.
                var status = dialog.Controls.OfType<Label>().First(l => l.Name == string.Empty);
                Assert.True(WaitUntil(() => (bool)ui.Invoke((Func<bool>)(() => browser.Visible))), "the dialog did not start the web sign-in");

                var code = cloud.Store.IssueAuthorizationCode("acme", userName);
                var finish = new Uri(string.Format("https://secure.{0}/oauth/oauthcomplete.aspx?code={1}&subdomain={2}&appcp={0}",
                    code.ApplicationControlPlane, code.Code, code.Subdomain));
                var onNavigated = typeof(WebBrowser).GetMethod("OnNavigated", BindingFlags.NonPublic | BindingFlags.Instance);
                ui.Invoke((Action)(() => onNavigated.Invoke(browser, new object[] { new WebBrowserNavigatedEventArgs(finish) })));

                WaitUntil(() => (bool)ui.Invoke((Func<bool>)(() => dialog.IsDisposed || status.Text != Obrotro.MeldaRixSync.Config.UI.Properties.Resources.AuthPage_WebpopLoginInProgress)));
                closed = (bool)ui.Invoke((Func<bool>)(() => dialog.IsDisposed));
                return (string)ui.Invoke((Func<string>)(() => status.Text));
            }
            finally
            {
                ui.Invoke((Action)(() =>
                {
                    if (dialog != null && !dialog.IsDisposed)
                    {
                        dialog.Close();
                    }
                    Application.ExitThread();
                }));
                thread.Join(10000);
            }
        }

        private static bool WaitUntil(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(30))
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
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

        [Fact]
        public void ASignInOfAnotherUserIsRefusedAndLeavesTheConfiguredUser()
        {
            using (var cloud = new SignedInCloud())
            {
                Settings.User.UserName = "ann@acme.test";
                Settings.User.AccountId = cloud.Store.Account.Id;

                bool closed;
                var status = SignInThroughTheDialog(cloud, "bob@acme.test", out closed);

                Assert.False(closed);
                Assert.Equal(Obrotro.MeldaRixSync.Config.UI.Properties.Resources.AuthPage_LoginFailed, status);
                Assert.Equal("ann@acme.test", Settings.User.UserName);
                Assert.Equal(cloud.Store.Account.UserId, Settings.User.UserId);
            }
        }
    }
}
