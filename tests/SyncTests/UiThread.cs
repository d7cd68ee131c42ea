using System;
using System.Threading;
using System.Windows.Forms;
using SyncCommon.Events.Utilities.Wpf;

namespace SyncTests
{
    /// <summary>
    /// The tests' one UI thread, made as the tray program's start makes its own. Mono's WinForms
    /// synchronization context posts to the thread that first made one, so a second UI thread
    /// would never get DispatcherHelper's work.
    /// </summary>
    internal static class UiThread
    {
        private static readonly Lazy<Control> Loop = new Lazy<Control>(() =>
        {
            Control control = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                DispatcherHelper.Initialize();
                control = new Control();
                control.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => control.BeginInvoke((Action)Application.ExitThread);
            return control;
        });

        public static void Invoke(Action action)
        {
            Loop.Value.Invoke(action);
        }

        public static T Invoke<T>(Func<T> func)
        {
            return (T)Loop.Value.Invoke(func);
        }

        /// <summary>
        /// Queues the action, for one that runs a modal dialog.
        /// </summary>
        public static void Post(Action action)
        {
            Loop.Value.BeginInvoke(action);
        }
    }
}
