using System;
using System.Threading;
using System.Windows.Forms;

namespace SyncCommon.Events.Utilities.Wpf
{
    /// <summary>
    /// Runs actions on the UI thread, the thread that called Initialize. The work is posted to
    /// that thread's WinForms message loop, which also serves the WPF windows it opens; Mono's WPF
    /// dispatcher does not run posted work inside a WinForms loop.
    /// </summary>
    public static class DispatcherHelper
    {
        private static SynchronizationContext _uiContext;
        private static Thread _uiThread;

        public static void Initialize()
        {
            if (_uiThread == null || !_uiThread.IsAlive)
            {
                _uiContext = new WindowsFormsSynchronizationContext();
                _uiThread = Thread.CurrentThread;
            }
        }

        /// <summary>
        /// Runs the action at once when called on the UI thread, and otherwise queues it there
        /// without waiting.
        /// </summary>
        public static void CheckBeginInvokeOnUI(Action action)
        {
            if (action == null)
            {
                return;
            }

            if (_uiContext == null)
            {
                throw new InvalidOperationException("DispatcherHelper is not initialized");
            }

            if (Thread.CurrentThread == _uiThread)
            {
                action();
            }
            else
            {
                _uiContext.Post(state => action(), null);
            }
        }
    }
}
