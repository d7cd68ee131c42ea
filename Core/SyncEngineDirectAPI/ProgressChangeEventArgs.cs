/*
 * Carries a progress count (total and completed) for a file or a whole job, together with the job
 * id and path. NativeEventListener fills it from the notification's OverallProgress for both
 * progress types.
 */
using System;

namespace SyncEngineDirectAPI
{
    public class ProgressChangeEventArgs : SyncEngineEventArgs
    {
        private EventArgumentType _argType;
        private UInt32 _jobId;
        private string _filePath;
        private long _countTotal;
        private long _countDone;

        public ProgressChangeEventArgs(UInt32 jobId, String filePath, long countTotal, long countDone)
        {
            // Every instance reports FileProgressChange, including those raised through
            // JobProgressNotification. Subscribers tell file progress from job progress by which
            // listener method received the event.
            _argType = EventArgumentType.FileProgressChange;
            _jobId = jobId;
            _filePath = filePath;
            _countTotal = countTotal;
            _countDone = countDone;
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


        public long TotalCount
        {
            get { return _countTotal;}
        }


        public long TotalCompleted
        {
            get { return _countDone; }
        }
    }
}
