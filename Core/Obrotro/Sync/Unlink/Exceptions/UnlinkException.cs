using System;

namespace Obrotro.Sync.Unlink.Exceptions
{
    /// <summary>
    /// Carries which unlink step failed so the caller can report or act on that stage.
    /// </summary>
    public class UnlinkException : Exception
    {
        /// <summary>
        /// Step to be taken
        /// </summary>
        public enum UnlinkStepType
        {
            /// <summary>
            /// Numbering starts at 1, so the default value 0 is not a named step.
            /// </summary>
            InitCheck = 1,
            SaveUnlinkInfo,
            RevertFolderPermissions,
            RemoveDatabases,
            RemoveFavorityLinks,
            WipeRegistrySettings
        };

        /// <summary>
        /// Set once in the constructor and never changed afterwards.
        /// </summary>
        public UnlinkStepType Step { get; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="step">Step to be taken</param>
        /// <param name="message">Description of exception</param>
        public UnlinkException(UnlinkStepType step, string message)
            :base (message)
        {
            Step = step;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="step">Step to be taken</param>
        /// <param name="message">Message of exception</param>
        /// <param name="exc">Passed in exception we want to wrap</param>
        public UnlinkException(UnlinkStepType step, string message, Exception exc)
            : base(message, exc)
        {
            Step = step;
        }
    }
}
