namespace SyncCommon.Settings.Interfaces
{

    /// <summary>
    /// Zone keyvaluestore
    /// </summary>
    public interface IZoneKeyValueStore : IKeyValueStore
    {
        /// <summary>
        /// Clears the settings of every zone, not just the one chosen by Host.
        /// </summary>
        void DeleteAllZones();

        /// <summary>
        /// A hostname, as opposed to a Uri object. This is the key field of zone
        /// settings
        /// </summary>
        string Host { get; set; }
    }
}
