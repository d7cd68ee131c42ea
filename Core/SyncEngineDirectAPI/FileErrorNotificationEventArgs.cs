/*
 * Carries a file-scoped sync error, made of the job id, the file path, the numeric error and a
 * details string. NativeEventListener builds it when a file state notification arrives with a
 * result other than SF_S_OK.
 */
using System;

namespace SyncEngineDirectAPI
{
    public class FileErrorNotificationEventArgs : SyncEngineEventArgs
    {
        private EventArgumentType _argType;
        private uint _jobId;
        /// <summary>
        /// NativeEventListener fills this with the notification's SfResult cast to uint, and passes
        /// an empty string for details.
        /// </summary>
        private uint _error;
        private string _details;
        private string _filePath;

        /// <summary>
        /// Leaves every field at its default, so ArgType reads as FileErrorNotification (the enum's
        /// first member, 0), JobId and Error are 0, and FilePath and Details are null.
        /// </summary>
        public FileErrorNotificationEventArgs()
        {
        }

        public FileErrorNotificationEventArgs(
            uint jobId,
            string filePath,
            uint error,
            string details
            )
        {
            _argType = EventArgumentType.FileErrorNotification;
            _jobId = jobId;
            _filePath = filePath;
            _error = error;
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

        public override string FilePath
        {
            get { return _filePath; }
        }

        public uint Error
        {
            get { return _error; }
        }

        public string Details
        {
            get { return _details; }
        }
    }
}
