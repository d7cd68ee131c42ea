/*
 * Shows a window that loads a local HTML page from WhatsNew\pages beside the launched executable,
 * and closes when its browser navigates to a URI whose path is "blank".
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Navigation;

namespace Obrotro.MeldaRixSync.Monitor.Whats_New
{
    /// <summary>
    /// Interaction logic for WhatsNew.xaml
    /// </summary>
    public partial class WhatsNew
    {
        public WhatsNew()
        {
            InitializeComponent();

            Title = Properties.Resources.ProductName;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            // Subscribed before Navigate so the first page load also passes through the handler.
            browser.Navigating += NavigatingCancelEventHandler; 
            // Uses the entry executable's folder rather than the working directory.
            string executableLocation = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            browser.Navigate(Path.Combine(executableLocation,
                                                       @"WhatsNew\pages", Properties.Resources.WhatsNewWebPage));
        }

        public void NavigatingCancelEventHandler(object sender, NavigatingCancelEventArgs e)
        {
            // Any other navigation goes ahead unchanged.
            if (e.Uri.AbsolutePath.Equals("blank")) Close();
        }
    }
}
