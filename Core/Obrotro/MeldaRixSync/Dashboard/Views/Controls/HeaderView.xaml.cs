/*
 * Code-behind for the header user control, which loads its XAML and uses the HandleEscape key
 * handler to close the top-level menu's submenu when Escape is pressed.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

namespace Obrotro.MeldaRixSync.Dashboard.Views.Controls
{
    /// <summary>
    /// Interaction logic for HeaderView.xaml
    /// </summary>
    public partial class HeaderView : UserControl
    {
        public HeaderView()
        {
            InitializeComponent();
        }

        private void HandleEscape(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Only the submenu is closed, and every other key passes through without effect.
                TopLevelMenuItem.IsSubmenuOpen = false;
            }
        }
    }
}
