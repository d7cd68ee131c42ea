using System;

namespace Obrotro.MeldaRix.GarsaVan.IPC
{
    /// <summary>
    /// Receive data event.
    /// </summary>
    public class DataReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Data is left null until the sender assigns it.
        /// </summary>
        public DataReceivedEventArgs() { }

        /// <summary>
        /// Incomming data.
        /// </summary>
        public string Data { get; set; }
    }
}
