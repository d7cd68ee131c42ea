/*
 * Keeps a process-wide record of registered checkpoints and writes an overall sync health state,
 * plus an expiry time, to a small file in the application config folder. Checkpoints call Register
 * when built, OnCheckPointStateChange on each Notify and Deregister on Dispose. A timer started by
 * the constructor runs at once and then every 60 seconds: it looks for a Busy checkpoint past its
 * deadline, marks the state Hanging, and rewrites the file so the expiry keeps moving forward.
 * Once the state is Hanging, none of the update paths change it again.
 */
using Obrotro.MeldaRix.GarsaVan.OS;
using JalvaRa.Diagnostics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Obrotro.MeldaRix.GarsaVan.Utils;
using System.Diagnostics;

namespace Obrotro.MeldaRix.GarsaVan
{
    /// <summary>
    /// Written to the file as its integer value, 0, 1 or 2.
    /// </summary>
    internal enum SyncHealthState
    {
        HealthyIdle,
        HealthyBusy,
        Hanging
    }

    internal class SyncHealthReporter
    {
        // Singleton
        private static readonly object _lock = new object();
        /// <summary>
        /// Serializes changes to the overall state and the file writes. _lock guards the list and
        /// the counts; OnCheckPointStateChange takes _lock first and then this one, so the two are
        /// nested in that order.
        /// </summary>
        private static readonly object _lockdisk = new object();
        /// <summary>
        /// Volatile so that the unlocked null check in Instance sees a fully assigned reference.
        /// </summary>
        private static volatile SyncHealthReporter _instance = null;

        private List<SyncHealthCheckPoint> _checkPoints;
        /// <summary>
        /// Number of registered checkpoints in each state. Entries are created on first use and
        /// stay in the dictionary at zero.
        /// </summary>
        private Dictionary<CheckPointState, int> _stateCounter;
        private Timer _updateHealthTimer;
        private const int _updateHealthTimerIntervalInSeconds = 60;

        private SyncHealthState _overallState;
        /// <summary>
        /// Set to now plus 90 seconds on each save. With the timer saving every 60 seconds, a time
        /// in the file that lies in the past means no save has happened for more than 90 seconds.
        /// </summary>
        private DateTimeOffset _overallStateExpiresAt;
        private const int _saveToDiskIntervalInSeconds = 60;
        private const int _overallStateExpirationInSeconds = 90;
        private string _localFullPath;

        /// <summary>
        /// Double-checked locking: the lock is taken only while the instance is still unset, and
        /// the second check stops two threads from each building one.
        /// </summary>
        public static SyncHealthReporter Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null) // only one thread can get in
                        {
                            _instance = new SyncHealthReporter();
                        }
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// The timer is created before the path is set and has a due time of zero, so its first
        /// callback is queued immediately.
        /// </summary>
        private SyncHealthReporter()
        {
            FunctionTrace trace = FunctionTrace.Enter(methodBase: MethodBase.GetCurrentMethod(), level: FunctionTraceLevel.Debug);
            try
            {
                this._checkPoints = new List<SyncHealthCheckPoint>();
                this._stateCounter = new Dictionary<CheckPointState, int>();
                this._updateHealthTimer = new Timer(callback: this.UpdateHealthTimerCallback, state: new Object(), dueTime: 0, period: _updateHealthTimerIntervalInSeconds * 1000);

                // figure out where the file on disk should be
                String appConfigPath = AppEnvironmentFactory.Create().GetApplicationConfigPath();
                // For example, <config>/MeldaRix/SyncEngine, giving a file at
                // <config>/MeldaRix/SyncEngine/SyncHealthReport.
                appConfigPath = appConfigPath + Path.DirectorySeparatorChar + "MeldaRix" + Path.DirectorySeparatorChar + "SyncEngine";
                // A failure to create the folder is only logged; the path is still set, and later
                // writes to it may fail.
                if (!Directory.Exists(appConfigPath))
                {
                    try
                    {
                        Directory.CreateDirectory(appConfigPath);
                    }
                    catch (Exception ex)
                    {
                        trace.Error("Unable to create application config folder.");
                        trace.Except(ex);
                    }
                }
                this._localFullPath = Path.Combine(appConfigPath, "SyncHealthReport");
            }
            catch (Exception ex)
            {
                // Any other failure breaks into the debugger in debug builds, and is otherwise
                // only logged.
                Debug.Assert(false);
                trace.Except(ex);
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Writes HealthyIdle to the file, unless the state is already Hanging.
        /// </summary>
        public void Init()
        {
            this.UpdateStateAndSaveToDisk(SyncHealthState.HealthyIdle);
        }

        /// <summary>
        /// Counts the checkpoint under its current state, which is Idle for a newly built
        /// checkpoint.
        /// </summary>
        public void Register(SyncHealthCheckPoint cp)
        {
            lock (_lock)
            {
                this._checkPoints.Add(cp);
                if (this._stateCounter.ContainsKey(cp.CpState))
                {
                    this._stateCounter[cp.CpState] = this._stateCounter[cp.CpState] + 1;
                }
                else
                {
                    this._stateCounter[cp.CpState] = 1;
                }
            }
        }

        /// <summary>
        /// Decrements the count for the checkpoint's current state, so a checkpoint disposed while
        /// Busy reduces the Busy count.
        /// </summary>
        public void Deregister(SyncHealthCheckPoint cp)
        {
            lock (_lock)
            {
                this._checkPoints.Remove(cp);
                if (this._stateCounter.ContainsKey(cp.CpState))
                {
                    this._stateCounter[cp.CpState] = this._stateCounter[cp.CpState] - 1;
                }
            }
        }

        /// <summary>
        /// Transitions where the state did not change return early, so a Busy-to-Busy refresh
        /// leaves the counts alone. The old state's entry exists because the checkpoint was
        /// registered under it or moved into it here.
        /// </summary>
        public void OnCheckPointStateChange(CheckPointState oldState, SyncHealthCheckPoint cpNew)
        {
            FunctionTrace trace = FunctionTrace.Enter(methodBase: MethodBase.GetCurrentMethod(), level: FunctionTraceLevel.Debug);
            try
            {
                CheckPointState newState = cpNew.CpState;
                CheckPointType newType = cpNew.CpType;

                if (oldState == newState)
                {
                    return;
                }

                lock (_lock)
                {
                    // update internal state
                    this._stateCounter[oldState]--;
                    // Creates the entry on the first move into a state that no registered
                    // checkpoint started in.
                    this._stateCounter[newState] = this._stateCounter.ContainsKey(newState) ? this._stateCounter[newState] + 1 : 1;

                    int busyCount;
                    if (!this._stateCounter.TryGetValue(CheckPointState.Busy, out busyCount))
                    {
                        busyCount = 0;
                    }
                    int idleCount;
                    if (!this._stateCounter.TryGetValue(CheckPointState.Idle, out idleCount))
                    {
                        idleCount = 0;
                    }

                    //State Transition
                    if (busyCount == 1 && newState == CheckPointState.Busy)
                    {
                        trace.Log("Getting busy: {0}", cpNew.ToString());
                        // Only FileSync checkpoints write the file here; for IPC and Mono
                        // checkpoints the new state reaches the file at the next timer save.
                        this.UpdateStateAndSaveToDiskIfNotIPC(SyncHealthState.HealthyBusy, newType);
                    }
                    else if (busyCount == 0 && newState == CheckPointState.Idle)
                    {
                        trace.Log("Getting idle: {0}", cpNew.ToString());
                        this.UpdateStateAndSaveToDiskIfNotIPC(SyncHealthState.HealthyIdle, newType);
                    }
                }
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Copies the checkpoints under _lock, then checks deadlines and writes the file without
        /// holding _lock. The first Busy checkpoint past its deadline sets Hanging and stops the
        /// scan.
        /// </summary>
        private void CheckHealth()
        {
            FunctionTrace trace = FunctionTrace.Enter(methodBase: MethodBase.GetCurrentMethod(), level: FunctionTraceLevel.Debug);

            bool shit_happened = false;
            List<SyncHealthCheckPoint> checkPointsSnapshot;
            lock (_lock)
            {
                checkPointsSnapshot = new List<SyncHealthCheckPoint>();
                this._checkPoints.ForEach((item) => { checkPointsSnapshot.Add(new SyncHealthCheckPoint(cp: item)); });
            }
            foreach (SyncHealthCheckPoint cp in checkPointsSnapshot)
            {
                if (cp.CpState == CheckPointState.Busy && cp.BusyExpiresAt < DateTimeOffset.Now)
                {
                    trace.Error("Something hanging: {0}", cp);
                    shit_happened = true;
                    this.UpdateStateAndSaveToDisk(SyncHealthState.Hanging);
                    break;
                }
            }

            if (shit_happened)
            {
                Debug.Assert(!SFSUtils.IsMono); // Mono is easier to repro, so we have to hope to get some good logs.            
                // On Mono an exception is built and passed to the trace, not thrown; elsewhere
                // only an error is logged.
                if (SFSUtils.IsMono)
                {
                    SyncHealthException ex = new SyncHealthException();
                    trace.Except(ex);
                }
                else
                {
                    trace.Error("Hang detected, hoping for the best");
                }
            }
        }

        /// <summary>
        /// The overall state changes unless it is already Hanging, while the file is written only
        /// for FileSync checkpoints.
        /// </summary>
        private void UpdateStateAndSaveToDiskIfNotIPC(SyncHealthState shs, CheckPointType cpType)
        {
            lock(_lockdisk)
            {
                if (this._overallState != SyncHealthState.Hanging)
                {
                    this._overallState = shs;
                }

                if (cpType == CheckPointType.FileSync)
                {
                    this.SaveToDisk();
                }
            }
        }

        private void UpdateStateAndSaveToDisk(SyncHealthState shs)
        {
            lock (_lockdisk)
            {
                if (this._overallState != SyncHealthState.Hanging)
                {
                    this._overallState = shs;
                }
                this.SaveToDisk();
            }
        }

        /// <summary>
        /// Rewrites the whole file as "state,expiry", with the expiry in Unix seconds. Example:
        /// HealthyBusy saved at Unix second T gives "1,T+90". Callers that already hold _lockdisk
        /// can re-enter this lock because Monitor locks are reentrant.
        /// </summary>
        private void SaveToDisk()
        {
            lock (_lockdisk)
            {
                this._overallStateExpiresAt = DateTimeOffset.Now.AddSeconds(_overallStateExpirationInSeconds);
                // Seconds since 1970-01-01 UTC, truncated to an int.
                int unixEpoch = (int)(this._overallStateExpiresAt - new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero)).TotalSeconds;
                File.WriteAllText(this._localFullPath, String.Format("{0},{1}", (int)this._overallState, unixEpoch));
            }
        }

        /// <summary>
        /// Saves after every check, even when nothing changed, so the expiry in the file keeps
        /// moving forward. Exceptions are logged so that none escapes the timer thread.
        /// </summary>
        private void UpdateHealthTimerCallback(Object status)
        {
            FunctionTrace trace = FunctionTrace.Enter(methodBase: MethodBase.GetCurrentMethod(), level: FunctionTraceLevel.Debug);
            try
            {
                this.CheckHealth();
                this.SaveToDisk();
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }
            finally
            {
                trace.Exit();
            }
        }
    }
}
