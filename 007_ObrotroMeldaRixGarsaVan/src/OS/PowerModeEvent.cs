using System;

namespace Obrotro.MeldaRix.GarsaVan.OS
{
    public delegate void PowerModeChangeEventHandler(object sender, PowerModeChangeEventArgs e);

    /// <summary>
    /// Disposable so its event source can be released.
    /// </summary>
    public interface IPowerModeEvent : IDisposable
    {
        event PowerModeChangeEventHandler PowerModeChanged;
    }
}
