/*
 * Carries a successful job state change, holding the job id, the path sent with the notification
 * and the new job state. NativeEventListener builds it when a job state notification's result is
 * SF_S_OK.
 */
using JalvaRa.SyncEngine;
using System;

namespace SyncEngineDirectAPI
{
    public class JobStateChangeEventArgs : SyncEngineEventArgs
    {
        private EventArgumentType _argType;
        private UInt32 _jobId;
        private string _filePath;
        private GarsaVanJobState _newState;

        public JobStateChangeEventArgs(UInt32 jobId, String filePath, GarsaVanJobState newState)
        {
            _argType = EventArgumentType.JobStateChange;
            _jobId = jobId;
            _filePath = filePath;
            _newState = newState;
        }

        public override EventArgumentType ArgType
        {
            get { return _argType; }
        }

        public override UInt32 JobId
        {
            get { return _jobId; }
        }

        public override string FilePath
        {
            get { return _filePath; }
        }

        public GarsaVanJobState NewState
        {
            get { return _newState; }
        }

        public bool IsCanaryJob
        {
            get
            {
                // The only constructor sets ArgType to JobStateChange, so in practice this tests
                // job id 0 and a null or empty path. For example (0, "", s) gives true, while (0,
                // "a.txt", s) or (5, "", s) gives false.
                return _jobId == 0 &&
                       _argType == EventArgumentType.JobStateChange &&
                       string.IsNullOrEmpty(_filePath);
            }
        }
    }
}
