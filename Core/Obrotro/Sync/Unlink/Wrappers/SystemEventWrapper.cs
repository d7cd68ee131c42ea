/*
 * Opens a named event handle and signals it, returning true only when the handle is available; the
 * handle is disposed on both paths.
 */
using Obrotro.Sync.Unlink.Interfaces;
using JalvaRa.Utils;

namespace Obrotro.Sync.Unlink.Wrappers
{
    public class SystemEventWrapper : ISystemEventWrapper
    {
        public bool SetEvent(string eventName)
        {
            using (var sewh = SecureEventWaitHandle.Open(eventName, null))
            {
                if (sewh.IsAvailable)
                {
                    sewh.Set();
                    return true;
                }
            }

            return false;
        }
    }
}
