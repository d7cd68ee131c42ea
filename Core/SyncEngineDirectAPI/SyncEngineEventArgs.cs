/*
 * Base for every sync engine notification payload: a type tag plus the job id and file path each
 * subclass supplies.
 */
using System;

namespace SyncEngineDirectAPI
{
    public abstract class SyncEngineEventArgs : EventArgs
    {
        public abstract EventArgumentType ArgType
        {
            get;
        }
        public abstract uint JobId
        {
            get;
        }
        public abstract string FilePath
        {
            get;
        }

        /// <summary>
        /// Members take the default values 0 through 8, so any unset EventArgumentType field reads
        /// as FileErrorNotification.
        /// </summary>
        public enum EventArgumentType
        {
            FileErrorNotification,
            FileStateChange,
            JobErrorNotification,
            JobStateChange,
            FileProgressChange,
            JobProgressChange,
            ListenerStateChange,
            QueueStateChange,
            TokenStateChange
        }
    }
}
