/*
 * Common driver for one-file transfers: DoTransfer calls the subclass's TransferInternal, reports
 * start, completion or failure, and after any non-success result schedules the next attempt from a
 * bounded backoff sequence. IsReadyToTransfer reads that schedule under the same lock, so it can
 * be polled while DoTransfer runs. WillRetryTransfer lets a subclass turn a failure into
 * RetryTransfer while RetryCount is below the queue's limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Obrotro.MeldaRix.GarsaVan.FileTransfer.Collections;
using JalvaRa.Diagnostics;
using JalvaRa.SyncEngine;
using JalvaRa.Utils;
using SyncCommon.Events.Models.Telemetry;

namespace Obrotro.MeldaRix.GarsaVan.FileTransfer.Transfers
{
    internal abstract class SingleFileTransfer : Transfer
    {
        #region Fields

        private readonly object _readyToTransferLock = new object();
        /// <summary>
        /// Created on the first failure and kept across attempts, so each further failure takes the
        /// next interval; once it is exhausted or cancellation is requested, _timeToTransfer keeps
        /// its last value.
        /// </summary>
        private IEnumerator<TimeSpan> _retryIntervals;
        private DateTime _timeToTransfer = DateTime.MinValue;
        private bool _isRetry;

        #endregion

        #region Properties

        public string FileName { get; set; }
        public TaskCompletionSource<bool> CompletionTask { get; set; }
        public int RetryCount { get; set; }

        /// <summary>
        /// Whether it is OK to attempt a transfer right now, e.g. not waiting for a retry delay
        /// </summary>
        public bool IsReadyToTransfer
        {
            get
            {
                lock (_readyToTransferLock)
                {
                    // Ready before any failure; after one, only once the local clock passes the
                    // scheduled time. If no interval was ever scheduled, MinValue makes it ready
                    // at once.
                    return !_isRetry || DateTime.Now > _timeToTransfer;
                }
            }
        }

        #endregion

        #region Public functions
        public override SfResult DoTransfer()
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                ReportTransferStarting();

                var result = TransferInternal();

                if (result == SfResult.Success)
                {
                    ReportTransferCompleted();
                }
                else
                {
                    lock (_readyToTransferLock)
                    {
                        if (_retryIntervals == null)
                        {
                            _retryIntervals =
                                JalvaRa.Utils.Utils.BoundedBackoffIntervals(TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(60), 2)
                                    .GetEnumerator();
                        }

                        _isRetry = true;
                        if (!CancellationTokenSource.IsCancellationRequested && _retryIntervals.MoveNext())
                        {
                            _timeToTransfer = DateTime.Now + _retryIntervals.Current;
                        }
                    }

                    ReportTransferFailed();

                    // RetryTransfer and ExternalFileLocked are left out of the global error
                    // database, matching FileUpload keeping those files in Uploading state.
                    if (result != SfResult.RetryTransfer && result != SfResult.ExternalFileLocked)
                    {
                        AddErrorToGlobalPrimeDatabase(result);
                    }
                }

                return result;
            }
            catch (Exception e)
            {
                // An exception sets Error state and is recorded before being rethrown, so the
                // caller still sees it.
                SetFileState(SfFileState.Error);
                ReportTransferFailed();
                AddErrorToGlobalPrimeDatabase(e);
                throw;
            }
            finally
            {
                trace.Exit();
            }
        }

        protected abstract SfResult TransferInternal();

        public TransferEquatable EquatableKey
        {
            get { return EquatableKeys.Single(); }
        }

        /// <summary>
        /// Returns RetryTransfer only when all three tests pass: retries left, no deferral, and the
        /// subclass accepts the result; e.g. with RetryCount equal to MAX_RETRY_COUNT the original
        /// result comes back. RetryCount is not changed here.
        /// </summary>
        public SfResult WillRetryTransfer(SfResult result)
        {
            if (RetryCount < TransferQueue.MAX_RETRY_COUNT && !ShouldRequeueLater(result) && ShouldRequeueFailedTransfer(result))
            {
                return SfResult.RetryTransfer;
            }

            return result;
        }

        public abstract void SetFileState(SfFileState state);

        public abstract void AddErrorToGlobalPrimeDatabase(SfResult failureReason);
        public abstract void AddErrorToGlobalPrimeDatabase(Exception exception);
        public abstract void ReportTransferStarting();
        public abstract void ReportTransferCompleted();
        public abstract void ReportTransferFailed();
        public abstract bool ShouldRequeueFailedTransfer(Exception exception);
        public abstract bool ShouldRequeueFailedTransfer(SfResult failureReason);
        public abstract bool ShouldRequeueLater(SfResult failureReason);

        public abstract ITransferBatch ToBatch();

        #endregion

    }
}
