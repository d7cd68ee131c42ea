/*
 * Carries a new sync queue state to subscribers. It is not tied to any job or file.
 */
using JalvaRa.SyncEngine;
using System;

namespace SyncEngineDirectAPI
{
    public class QueueStateChangeEventArgs : SyncEngineEventArgs
    {
        private EventArgumentType _argType;
        /// <summary>
        /// Never assigned by the constructor, so JobId always reads 0 and FilePath always reads an
        /// empty string.
        /// </summary>
        private UInt32 _jobId;
        private string _filePath = "";
        private GarsaVanQueueState _newState;

        public QueueStateChangeEventArgs(GarsaVanQueueState newState)
        {
            _argType = EventArgumentType.QueueStateChange;
            _newState = newState;
        }

        public override EventArgumentType ArgType
        {
            get { return _argType; }
        }

        public GarsaVanQueueState NewState
        {
            get { return _newState; }
        }

        public override uint JobId
        {
            get { return _jobId; }
        }

        public override string FilePath
        {
            get { return _filePath; }
        }
    }
}
