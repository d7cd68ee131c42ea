namespace Obrotro.Sync.Unlink.Interfaces
{
    public interface ISystemEventWrapper
    {
        /// <summary>
        /// Set the named event
        /// </summary>
        /// <param name="eventName">Name of the event to set</param>
        /// <returns>did it work or not</returns>
        bool SetEvent(string eventName);
    }
}
