using System;

namespace Obrotro.MeldaRix.GarsaVan.OS
{
    public delegate void PowerModeChangeEventHandler(object sender, PowerModeChangeEventArgs e);

    public class PowerModeChangeEventArgs : EventArgs
    {
        /// <summary>
        /// True when the computer is about to sleep, false when it has resumed.
        /// </summary>
        public bool Suspending { get; set; }
    }

    /// <summary>
    /// Disposable so its event source can be released.
    /// </summary>
    public interface IPowerModeEvent : IDisposable
    {
        event PowerModeChangeEventHandler PowerModeChanged;
    }
}
