/*
 * Runs the IPC server. The constructor initializes the native IPC library; Start then creates and
 * binds a named endpoint protected by a security descriptor, launches a background accept thread
 * and waits up to two seconds for it to report that listening began. The accept thread starts one
 * ClientWorker thread per connection and records it in a table keyed by connection handle, guarded
 * by a shared lock; workers remove their own entries through RemoveClientWorker. Dispose stops the
 * loop, destroys the listener and each client handle so blocked calls return, waits briefly for
 * the threads and uninitializes the library.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Obrotro.MeldaRix.ExternGarsaVan;
using Obrotro.MeldaRix.GarsaVan.Interop;
using Obrotro.MeldaRix.GarsaVan.Utils;
using JalvaRa.Diagnostics;
using JalvaRa.SyncEngine;

namespace Obrotro.MeldaRix.GarsaVan
{
    class Listener : IDisposable
    {
        /// <summary>
        /// Both flags are volatile because the accept thread and Dispose read and write them from
        /// different threads.
        /// </summary>
        private volatile bool _bStopListeners = false;
        private volatile bool _bListenerRunning = false;
        private int _listenerHandle;
        private Thread _listener;
        /// <summary>
        /// ThreadMain signals one of these two events after a successful or failed listen, and
        /// Start waits on both to learn the outcome.
        /// </summary>
        private AutoResetEvent _listeningEvent;
        private AutoResetEvent _listenFailedEvent;
        private Dictionary<int, Thread> _clientThreads;
        private readonly Object _clientThreadsLock = new object();

        private SyncEngineService _syncEngineService;

        private bool _disposed = false;

        public Listener(SyncEngineService syncEngineService)
        {
            // A failure here throws, so any constructed Listener has an initialized library, which
            // Dispose later uninitializes.
            SfResult hr = LibSfIpc.SfIpcInitialize();
            if (hr != SfResult.NoError)
            {
                throw new SyncEngineException((UInt32)hr);
            }

            _listeningEvent = new AutoResetEvent(false);
            _listenFailedEvent = new AutoResetEvent(false);
            _clientThreads = new Dictionary<int, Thread>();
            _syncEngineService = syncEngineService;
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

                // Handles and threads are torn down only if the accept thread set this flag;
                // otherwise only the library is uninitialized.
                if (_bListenerRunning)
                {
                    _bStopListeners = true;

                    // Destroying the listener handle makes a blocked accept return a cancelled or
                    // in-progress code, which ends ThreadMain's loop.
                    SfResult destroyResult = LibSfIpc.SfIpcDestroy(_listenerHandle);
                    if (SfResult.NoError != destroyResult)
                    {
                        ft.Log("Failed to Destroy listener libSfIpc.dll. Result = {0}", destroyResult);
                    }

                    Dictionary<int, Thread> clientThreads = null;
                    lock (_clientThreadsLock)
                    {
                        // Works on a copy because exiting workers call RemoveClientWorker, which
                        // would change the table during enumeration.
                        clientThreads = new Dictionary<int, Thread>(_clientThreads);
                    }
                    foreach (int key in clientThreads.Keys)
                    {
                        // Destroying a client's handle makes its pending receive fail, so its
                        // worker leaves the loop. Each thread then gets up to 2000 ms; with three
                        // clients this can wait 6 seconds, plus 2 more for the listener thread.
                        LibSfIpc.SfIpcDestroy(key);

                        clientThreads[key].Join(2000);
                    }

                    _listener.Join(2000);
                    lock (_clientThreadsLock)
                    {
                        _clientThreads.Clear();
                    }
                }

                SfResult hr = LibSfIpc.SfIpcUninitialize();
                if (hr != SfResult.NoError)
                {
                    ft.Log("Failed to uninitialize libSfIpc.dll. Result = {0}", hr);
                }

                this._disposed = true;

                ft.Exit();
            }
        }


        ~Listener()
        {
            this.Dispose(false);
        }


        public SfResult Start()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            SfResult hr = LibSfIpc.SfIpcCreate(out _listenerHandle);
            if (hr != SfResult.NoError)
            {
                ft.Error("Failed to create libSfIpc.dll. Result = {0}", hr);
                return hr;
            }

            UTF8Encoding encoder = new UTF8Encoding();


            // The endpoint name is null-terminated for the native call and bound with the
            // descriptor from GetEngineIpcDacl.
            hr = LibSfIpc.SfIpcBind3(_listenerHandle, encoder.GetBytes("GarsaVanEngineIPC2\0"), 1, encoder.GetBytes(GetEngineIpcDacl()));

            if (hr != SfResult.NoError)
            {
                ft.Error("Failed to bind libSfIpc.dll. Result = {0}", hr);
                return hr;
            }
            _listener = new Thread(new ThreadStart(ThreadMain));
            _listener.IsBackground = true;
            _listener.Start();

            // WaitAny returns 0 if listening started, 1 if listen failed, or WaitTimeout if
            // neither happened within 2000 ms; the last two both yield UnknownError.
            int nIndex = WaitHandle.WaitAny(new WaitHandle[] { _listeningEvent, _listenFailedEvent }, 2000, false);
            if (nIndex == WaitHandle.WaitTimeout || nIndex == 1)
            {
                ft.Error("Listener thread failed to start.");
                return SfResult.UnknownError;
            }

            ft.Exit();
            return hr;
        }


        public void RemoveClientWorker(int connectionHandle)
        {
            lock (_clientThreadsLock)
            {
                _clientThreads.Remove(connectionHandle);
            }
        }


        private void ThreadMain()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            _bListenerRunning = true;
            _bStopListeners = false;

            // Listen is called again on each pass, so after a client is accepted the endpoint is
            // re-armed for the next one.
            while (!_bStopListeners)
            {

                SfResult hr = LibSfIpc.SfIpcListen(_listenerHandle);
                if (hr != SfResult.NoError)
                {
                    ft.Error("Failed to listen libSfIpc.dll. Result = {0}", hr);
                    _listenFailedEvent.Set();
                    break;
                }

                ft.Log("Server started listening.");

                _listeningEvent.Set();

                _bListenerRunning = true;

                ft.Log("Waiting for client...");

                int connectionHandle = 0;
                hr = LibSfIpc.SfIpcAccept(_listenerHandle, out connectionHandle);
                if (hr == SfResult.IpcOssCancelled || hr == SfResult.IpcInProgress)
                {
                    // called SfIpcAccept after SfIpcDestroy (about to be shut down)
                    ft.Log("IPC Listener has been cancelled");
                    break;
                }

                if (hr != SfResult.NoError)
                {
                    ft.Error("Failed to accept libSfIpc.dll. Result = {0}", hr);
                }

                if (hr == SfResult.NoError)
                {
                    ft.Log("Client connected.");

                    ClientWorker clientWorker = new ClientWorker(connectionHandle, this, _syncEngineService);

                    Thread clientThread = new Thread(new ThreadStart(clientWorker.ThreadMain));
                    clientThread.IsBackground = true;
                    // The thread starts inside the lock, so its entry exists before it runs; its
                    // exit path calls RemoveClientWorker, which needs the same lock and cannot
                    // remove an entry that was never added.
                    lock (_clientThreadsLock)
                    {
                        _clientThreads.Add(connectionHandle, clientThread);
                        clientThread.Start();
                    }
                }
                else
                {
                    // After an accept failure other than cancellation, it waits half a second
                    // before listening again so a persistent failure does not spin.
                    Thread.Sleep(500);
                }
            }

            ft.Exit();

        }

        /// <summary>
        /// Builds a null-terminated SDDL string. On Windows it is a protected DACL with an access
        /// entry for the local system account and read/write for the current user's SID, plus a low
        /// mandatory integrity label on Windows 6 or later. Under Mono the result is a single null
        /// character.
        /// </summary>
        private string GetEngineIpcDacl()
        {
            var ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            string dacl = "";
            if (!SFSUtils.IsMono)
            {
                string currentUserSID = String.Empty;

                using (WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent())
                {
                    currentUserSID = currentIdentity.User.ToString();
                }

                string allowUser = currentUserSID;

                dacl = "D:P";                       // DACL

                dacl += "(A;;0x0012019B;;;SY)";     // Allow system
                dacl += "(A;;FRFW;;;";              // Allow current user read/write
                dacl += allowUser;
                dacl += ")";

                // Low integrity level to connect to Engine
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    dacl += "S:(ML;;NW;;;LW)";
                }

                dacl += '\0';
                ft.Log(FunctionTraceLevel.Verbose, "IPC DACL (SDDL): {0}", dacl);
                
            } else
            {
                dacl += '\0';
                ft.Log(FunctionTraceLevel.Verbose, "IPC DACL returning empty string (running on Mac/Mono)");
            }

            ft.Exit();
            return dacl;
        }
    }
}
