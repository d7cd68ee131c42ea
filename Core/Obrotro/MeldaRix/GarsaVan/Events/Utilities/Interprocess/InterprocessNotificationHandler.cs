using JalvaRa.SyncEngine;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interprocess.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interprocess
{
    /// <summary>
    /// Sends notifications over one native IPC connection.
    /// </summary>
    public class InterprocessNotificationHandler
    {
        private readonly int _connectionHandle;

        /// <summary>
        /// The notifications carry the serializer that makes their payload; it is taken here so
        /// that one factory builds handlers and notifications alike.
        /// </summary>
        public InterprocessNotificationHandler(int connectionHandle, InterprocessNotificationSerializer interprocessNotificationSerializer)
        {
            _connectionHandle = connectionHandle;
        }

        public SfResult SendNotification(IInterprocessNotification interprocessNotification)
        {
            return MeldaRixInterprocessLibrary.SfIpcSend(_connectionHandle, interprocessNotification.ToPayload());
        }
    }
}
