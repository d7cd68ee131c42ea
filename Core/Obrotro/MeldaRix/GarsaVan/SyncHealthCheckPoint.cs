/*
 * Represents one monitored activity that is either Idle or Busy, with a deadline by which a Busy
 * state must end. Construction registers it with a SyncHealthReporter, each Notify reports the
 * transition to that reporter, and Dispose deregisters it. The copy constructor makes an
 * unregistered copy, which the reporter uses as a snapshot when scanning for hangs.
 */
using System;

namespace Obrotro.MeldaRix.GarsaVan
{
    internal enum CheckPointState
    {
        Idle,
        Busy,
    }

    internal enum CheckPointType
    {
        FileSync,
        IPC,
        Mono,
    }

    internal class SyncHealthCheckPoint : IDisposable
    {
        /// <summary>
        /// Per-type Busy limits in seconds, passed to the constructor by callers; the
        /// transfer-queue value is 30 days.
        /// </summary>
        public static readonly int BusyMaxDurationInSeconds_IPC = 90;
        public static readonly int BusyMaxDurationInSeconds_TransferQueue = 2592000;
        public static readonly int BusyMaxDurationInSeconds_SyncThread = 60 * 60 * 24; // 24 hours
        public static readonly int BusyMaxDurationInSeconds_Mono = 90;

        public string CpName;
        public CheckPointState CpState;
        public CheckPointType CpType;
        /// <summary>
        /// Meaningful only while Busy. Notify sets it on entering Busy and leaves it unchanged when
        /// the state returns to Idle.
        /// </summary>
        public DateTimeOffset BusyExpiresAt;

        private SyncHealthReporter _reporter;
        private int _busyMaxDurationInSeconds;
        private bool _disposed;

        public SyncHealthCheckPoint(string name, CheckPointType type, int busyMaxDurationInSeconds, SyncHealthReporter reporter)
        {
            this.CpName = name;
            this.CpState = CheckPointState.Idle;
            this.CpType = type;
            this._busyMaxDurationInSeconds = busyMaxDurationInSeconds;
            this._reporter = reporter;
            this._reporter.Register(this);
        }

        /// <summary>
        /// Copies the state without calling Register, so the copy is neither tracked nor counted by
        /// the reporter.
        /// </summary>
        public SyncHealthCheckPoint(SyncHealthCheckPoint cp)
        {
            this.CpName = cp.CpName;
            this.CpState = cp.CpState;
            this.CpType = cp.CpType;
            this.BusyExpiresAt = cp.BusyExpiresAt;
            this._busyMaxDurationInSeconds = cp._busyMaxDurationInSeconds;
            this._reporter = cp._reporter;
        }

        /// <summary>
        /// Every call with Busy, even Busy to Busy, restarts the deadline at now plus this
        /// checkpoint's limit. The reporter gets the previous state so it can move its per-state
        /// counts, and it ignores calls where the state did not change.
        /// </summary>
        public void Notify(CheckPointState cps)
        {
            CheckPointState previousCpState = this.CpState;
            this.CpState = cps;
            if (this.CpState == CheckPointState.Busy)
            {
                this.BusyExpiresAt = DateTimeOffset.Now.AddSeconds(this._busyMaxDurationInSeconds);
            }
            this._reporter.OnCheckPointStateChange(previousCpState, this);
        }

        public override string ToString()
        {
            return String.Format("SyncHealthCheckPoint(Name {0}, State:{1}, BusyMaxDuration:{2} seconds, BusyExpiresAt:{3}, Now:{4})",
                this.CpName, this.CpState, this._busyMaxDurationInSeconds, this.BusyExpiresAt.ToString(), DateTimeOffset.Now.ToString());
        }

        // public implementation of Dispose pattern callable by consumers.
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // protected implementation of Dispose pattern.
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                _reporter.Deregister(this);
            }

            _disposed = true;
        }

        ~SyncHealthCheckPoint()
        {
            Dispose(false);
        }
    }
}
