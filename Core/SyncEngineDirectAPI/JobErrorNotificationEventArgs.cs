/*
 * Carries a job-level sync error, made of the job id, a path, the numeric error and a details
 * string. NativeEventListener builds it when a job state notification's result is not SF_S_OK,
 * passing an empty details string.
 */
using System;

namespace SyncEngineDirectAPI
{
    public class JobErrorNotificationEventArgs : SyncEngineEventArgs
    {
        private EventArgumentType _argType;
        private UInt32 _jobId;
        /// <summary>
        /// Holds the engine's SfResult cast to uint, so subscribers compare against the numeric
        /// result codes.
        /// </summary>
        private uint _error;
        /// <summary>
        /// Filled from the notification's FilePath even though the error concerns the whole job, so
        /// it may be empty.
        /// </summary>
        private string _filePath;
        private string _details;

        public JobErrorNotificationEventArgs()
        {
        }

        public JobErrorNotificationEventArgs(
            UInt32 jobId,
            string filePath,
            uint error,
            string details
            )
        {
            _argType = EventArgumentType.JobErrorNotification;
            _jobId = jobId;
            _error = error;
            _filePath = filePath;
            _details = details;
        }

        public override EventArgumentType ArgType
        {
            get { return _argType; }
        }

        public override UInt32 JobId
        {
            get { return _jobId; }
        }

        public uint Error
        {
            get { return _error; }
        }

        public override string FilePath
        {
            get { return _filePath; }
        }

        public string Details
        {
            get { return _details; }
        }
    }
}
