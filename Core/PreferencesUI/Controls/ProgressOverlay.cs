/*
 * Declares a WPF control with an empty constructor and no added behavior.
 */
using System.Windows.Controls;

namespace PreferencesUI.Controls
{
    public class ProgressOverlay : Control
    {
        public ProgressOverlay()
        {
        }
    }
}
