using System;
using System.Linq;

using Obrotro.MeldaRix.GarsaVan.IPC;
using Obrotro.MeldaRix.GarsaVan.IPC.NamedPipe;
using Obrotro.MeldaRix.GarsaVan.Events;
using Obrotro.MeldaRix.GarsaVan.Events.Models;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Upgrade;

namespace Obrotro.MeldaRixSync.Monitor
{
    /// <summary>
    /// class IPCListener
    /// </summary>
    /// <remarks>
    /// Presently uses only Named pipes.
    /// </remarks>
    public class IPCListener : IDisposable
    {
        #region Private Variables

        bool _disposed;
        private readonly Listener _namedPipeListener;
        IIpcEventHandler _eventHandler;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of IPC Listener Class
        /// </summary>
        public IPCListener(IIpcEventHandler eventHandler)
        {
            _eventHandler = eventHandler;
            // The listener calls DataReceived on its own threads, so the event handler must
            // tolerate calls from threads other than the UI thread.
            _namedPipeListener = new Listener(SyncCommon.Constants.ArgListenerPipeName, DataReceived);
        }

        #endregion

        #region DataReceived Handling
        /// <summary>
        /// DataReceived event Handling
        /// </summary>
        /// <param name="dataReceivedEventArgs"></param>
        /// <remarks>Should Only be Called from Different Threads</remarks>
        void DataReceived(object sender, DataReceivedEventArgs dataReceivedEventArgs)
        {
            // Messages of any other type, including null, are silently ignored.
            var message = Serializer.Deserialize(dataReceivedEventArgs.Data);

            if (message is ProcArgs)
            {
                _eventHandler.HandleProcArgs(message as ProcArgs);
            }
            else if (message is UpdateAvailable)
            {
                _eventHandler.HandleUpdateAvailable(message as UpdateAvailable);
            }
        }

        #endregion

        #region Public Methods

        public void Start()
        {
            _namedPipeListener.Start();
        }

        #endregion

        #region IDispose Implementation

        /// <summary>
        /// Implementing IDispose Dispose Patterns here.
        /// </summary>
        /// <param name="disposing"></param>
        void Dispose(bool disposing)
        {
            if (_disposed)
            {
                // Someone called Dispose Twice... Unnecessary..
                return;
            }

            if (disposing)
            {
                // Release managed objects only
                _namedPipeListener.Dispose();
            }
            // Set even when disposing is false, so a later Dispose(true) will not dispose the pipe
            // listener.
            _disposed = true;
        }

        /// <summary>
        /// All Resources Disposed Here 
        /// </summary>
        public void Dispose()
        {
            // No finalizer exists and GC.SuppressFinalize is not needed; disposal happens only
            // when this is called.
            Dispose(true);
        }

        #endregion
    }
}
