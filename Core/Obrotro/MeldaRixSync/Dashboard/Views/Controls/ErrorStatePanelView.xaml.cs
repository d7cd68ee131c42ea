/*
 * Code-behind for the error state panel user control; its constructor only loads the control's
 * XAML through InitializeComponent.
 */
using System.Windows.Controls;
using System.Windows.Markup;

namespace Obrotro.MeldaRixSync.Dashboard.Views.Controls
{
    /// <summary>
    /// Interaction logic for ErrorStatePanelView.xaml
    /// </summary>
    public partial class ErrorStatePanelView : UserControl
    {
        public ErrorStatePanelView()
        {
            InitializeComponent();
        }
    }
}
