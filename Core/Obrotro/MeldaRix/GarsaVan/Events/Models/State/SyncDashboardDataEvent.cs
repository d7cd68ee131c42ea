using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State
{
    /// <summary>
    ///  Sync state event that is fired when the Sync dashboard data is Initializing.
    /// </summary>
    public class SyncDashboardDataInitializingEvent : ISyncStateChangeEvent
    {
        /// <summary>
        /// Free text describing the change.
        /// </summary>
        public string SyncStateChangeDetails { get; set; }
    }

    /// <summary>
    ///  Sync state event that is fired when the Sync dashboard data is ready to view.
    /// </summary>
    public class SyncDashboardDataReadyEvent : ISyncStateChangeEvent
    {
        public string SyncStateChangeDetails { get; set; }
    }
}
