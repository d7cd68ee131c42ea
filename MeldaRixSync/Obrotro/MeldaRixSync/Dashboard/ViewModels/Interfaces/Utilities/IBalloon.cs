using System.Drawing;
using Hardcodet.Wpf.TaskbarNotification;

namespace Obrotro.MeldaRixSync.Dashboard.ViewModels.Interfaces.Utilities
{
    /// <summary>
    /// A notice shown as a balloon at the tray icon; a click on it calls Clicked.
    /// </summary>
    public interface IBalloon
    {
        string Message { get; }

        /// <summary>
        /// The picture shown instead of the standard Icon; null for none.
        /// </summary>
        Icon CustomIcon { get; }

        BalloonIcon Icon { get; }

        /// <summary>
        /// False when the balloon stays until the user acts on it.
        /// </summary>
        bool AutoClose { get; }

        void Clicked(ISyncMonitorForm form);
    }
}
