using System.Drawing;
using Obrotro.MeldaRixSync.Dashboard.ViewModels.Interfaces.Utilities;
using Hardcodet.Wpf.TaskbarNotification;

namespace Obrotro.MeldaRixSync.Monitor.TaskbarItem
{
    /// <summary>
    /// Model of the information to display to the user on a hide window
    /// (notification dialog which does not do anything except close when the
    /// user clicks it).
    /// </summary>
    internal class NoActionBalloon : IBalloon
    {
        public NoActionBalloon(string message)
        {
            Message = message;
        }

        public string Message { get; }
        /// <summary>
        /// Always null, so the balloon carries no custom icon and shows the standard info icon
        /// instead.
        /// </summary>
        public Icon CustomIcon => null;
        public BalloonIcon Icon => BalloonIcon.Info;
        public bool AutoClose => true;

        /// <summary>
        /// Left empty on purpose: clicking the balloon takes no action on the monitor form.
        /// </summary>
        public void Clicked(ISyncMonitorForm form) { }
    }
}
