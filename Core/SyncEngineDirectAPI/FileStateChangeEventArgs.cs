/*
 * Carries a successful file state change to subscribers: the job id, the file path and the new
 * SfFileState. NativeEventListener builds it only when a file state notification's result is
 * SF_S_OK.
 */
using JalvaRa.SyncEngine;
using System;

namespace SyncEngineDirectAPI
{
    public class FileStateChangeEventArgs : SyncEngineEventArgs
    {
        private EventArgumentType _argType;
        private UInt32 _jobId;
        private string _filePath;
        /// <summary>
        /// Comes from the notification's State cast straight to SfFileState, so its value is
        /// whatever the engine sent.
        /// </summary>
        private SfFileState _newState;

        public FileStateChangeEventArgs(UInt32 jobId, String filePath, SfFileState newState)
        {
            _argType = EventArgumentType.FileStateChange;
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

        public SfFileState NewState
        {
            get { return _newState; }
        }
    }
}
