using Obrotro.MeldaRix.GarsaVan.Events.Models.Interfaces;

namespace Obrotro.MeldaRix.GarsaVan.Events.Models.State
{
    /// <summary>
    /// This event indicates that something unspecified happened that caused an error in Sync syncing.
    /// </summary>
    public class UnknownErrorEvent : ISyncStateChangeEvent
    {
        /// <summary>
        /// Free-form text describing the error; it may be null.
        /// </summary>
        public string ErrorDetail { set; get; }
    }
}
