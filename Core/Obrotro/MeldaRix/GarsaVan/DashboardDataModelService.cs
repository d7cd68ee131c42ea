/*
 * Holds the single dashboard DataModel shared across the engine and coordinates readers with
 * loading. Create builds the one instance under a double-checked lock, and Instance throws until
 * Create has run. LoadDashboardData clears the ready flag, loads a fresh model from disk, then
 * marks it ready. Marking it ready publishes SyncDashboardDataReadyEvent and completes every task
 * GetDataModelAsync handed out while the model was not ready. One lock guards the ready flag, the
 * waiting list and the ready-side model reads, and flushing to disk happens only while the model
 * is marked ready.
 */
using Obrotro.MeldaRix.GarsaVan.Events.Models.State;
using Obrotro.MeldaRix.GarsaVan.Events.Services.Interfaces;
using JalvaRa.Diagnostics;
using JalvaRa.SyncEngine.Dashboard;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Reflection;

namespace Obrotro.MeldaRix.GarsaVan
{
    public class DashboardDataModelService : IDisposable
    {
        /// <summary>
        /// Declared volatile so the unlocked null checks in Create and Instance see a fully
        /// published instance.
        /// </summary>
        private static volatile DashboardDataModelService _instance;
        private static object _lockForCreating = new object();
        private ISyncEventService _syncEventService;
        private readonly object _dashboardDataReadyLock = new object();
        private Timer _dashboardDataFlushTimer = null;
        private bool _dashboardDataReady = false;
        private readonly List<TaskCompletionSource<DataModel>> _waitingForDashboardData = new List<TaskCompletionSource<DataModel>>();

        public DataModel DashboardData { get; private set; } = new DataModel(Globals.FileSystemStringComparison);

        public bool IsDashboardDataReady
        {
            get { return GetDashboardDataReady(); }
        }

        public static DashboardDataModelService Instance
        {
            get
            {
                if (_instance == null)
                {
                    throw new Exception("Object not created");
                }

                return _instance;
            }
        }

        /// <summary>
        /// Later calls return the existing instance and ignore their argument.
        /// </summary>
        public static DashboardDataModelService Create(ISyncEventService syncEventService)
        {
            if (_instance == null)
            {
                lock (_lockForCreating)
                {
                    if (_instance == null)
                    {
                        _instance = new DashboardDataModelService(syncEventService);
                    }
                }
            }

            return _instance;
        }

        private DashboardDataModelService(ISyncEventService syncEventService)
        {
            this._syncEventService = syncEventService;
        }

        public void LoadDashboardData()
        {
            FunctionTrace entryTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                // Marking the model not ready first makes concurrent GetDataModelAsync callers
                // queue instead of receiving a half-loaded model. If LoadFromDisk throws, the flag
                // stays false and queued tasks stay pending until a later load succeeds.
                ClearDashboardDataReady();
                DashboardData = new DataModel(Globals.FileSystemStringComparison);
                DashboardData.LoadFromDisk();
                SetDashboardDataReady();
            }
            catch (Exception ex)
            {
                entryTrace.Error("Exception caught while loading dashboard data.");
                entryTrace.Except(ex);
            }
            finally
            {
                entryTrace.Exit();
            }
        }

        public void FlushDashboardData()
        {
            // The lock is held during the disk write, so a concurrent ClearDashboardDataReady or
            // SetDashboardDataReady waits for the flush to finish.
            lock (_dashboardDataReadyLock)
            {
                if (_dashboardDataReady)
                {
                    FunctionTrace entryTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                    try
                    {
                        DashboardData.FlushToDisk();
                    }
                    catch (Exception ex)
                    {
                        entryTrace.Error("Exception caught while flushing dashboard data.");
                        entryTrace.Except(ex);
                    }
                    finally
                    {
                        entryTrace.Exit();
                    }
                }
            }
        }

        /// <summary>
        /// Returns an already-completed task when the model is ready; otherwise the task completes
        /// on the next SetDashboardDataReady.
        /// </summary>
        public Task<DataModel> GetDataModelAsync()
        {
            TaskCompletionSource<DataModel> tsc = new TaskCompletionSource<DataModel>();
            lock (_dashboardDataReadyLock)
            {
                if (_dashboardDataReady)
                {
                    tsc.SetResult(DashboardData);
                }
                else
                {
                    _waitingForDashboardData.Add(tsc);
                }
            }

            return tsc.Task;
        }

        public void ClearDashboardDataReady()
        {
            FunctionTrace entryTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            lock (_dashboardDataReadyLock)
            {
                _dashboardDataReady = false;
                // DashboardData stays null from here until LoadDashboardData assigns the new
                // model.
                DashboardData = null;
            }
            
            entryTrace.Exit();
        }

        /// <summary>
        /// Overload with an object parameter matching the TimerCallback shape; the argument is
        /// ignored.
        /// </summary>
        private void FlushDashboardData(Object obj)
        {
            FlushDashboardData();
        }

        private void SetDashboardDataReady()
        {
            FunctionTrace entryTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            List<TaskCompletionSource<DataModel>> waiting;
            DataModel data;
            lock (_dashboardDataReadyLock)
            {
                _dashboardDataReady = true;
                data = DashboardData;
                // The waiting list is copied and cleared under the lock, and the tasks are
                // completed after the lock is released, so continuations that SetResult may run
                // inline never execute while the lock is held.
                waiting = new List<TaskCompletionSource<DataModel>>(_waitingForDashboardData);
                _waitingForDashboardData.Clear();
            }
            _syncEventService.Publish(new SyncDashboardDataReadyEvent());
            foreach (TaskCompletionSource<DataModel> tsc in waiting)
            {
                tsc.SetResult(data);
            }

            entryTrace.Exit();
        }

        private bool GetDashboardDataReady()
        {
            lock (_dashboardDataReadyLock)
            {
                return _dashboardDataReady;
            }
        }

        public void Dispose()
        {
        }
    }
}
