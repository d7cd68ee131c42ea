/*
 * Carries a listener state notification, with the job id, the notification's debug string as
 * Details, a path and the numeric result. NativeEventListener creates it only for listener
 * notifications whose State is 0.
 */
using Obrotro.MeldaRix.GarsaVan;
using System;

namespace SyncEngineDirectAPI
{
    public class ListenerStateChangeArgs : SyncEngineEventArgs
    {
        private EventArgumentType _argType;
        private UInt32 _jobId;
        private string _details;
        private string _filePath;
        private uint _result;

        public ListenerStateChangeArgs()
        {
        }

        public ListenerStateChangeArgs(
            UInt32 jobId,
            string details,
            string filePath,
            uint result
            )
        {
            _argType = EventArgumentType.ListenerStateChange;
            _jobId = jobId;
            // Taken from the notification's DebugString, not from a dedicated details field.
            _details = details;
            _filePath = filePath;
            // Holds the notification's SfResult cast to uint.
            _result = result;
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

        public string Details
        {
            get { return _details; }
        }

        public uint Result
        {
            get { return _result; }
        }
    }
}
