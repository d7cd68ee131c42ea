/*
 * Describes a storage zone by id and name, with capability flags. Equality and hashing use only
 * Id, and ToString shows Name.
 */
using System;

namespace Obrotro.MeldaRix.Services
{
    public class Zone
    {
        public string Id { get; set; }
        public string Name { get; set; }

        public bool UseCloudTransferThreadCount { get; set; }
        public bool SupportsStandardUpload { get; set; }
        public bool ZoneSupportsRangeRequest { get; set; }

        //Create "Unknown" zone to use as default zone object
        public static Zone Unknown = new Zone { Id = "unknown", Name = "unknown", SupportsStandardUpload = true, ZoneSupportsRangeRequest = false };
        /// <summary>
        /// Like Unknown, this zone leaves the cloud thread count off and range requests off; both
        /// are shared static instances.
        /// </summary>
        public static Zone Wasabi = new Zone { Id = "wasabi", Name = "wasabi", UseCloudTransferThreadCount = false, SupportsStandardUpload = true, ZoneSupportsRangeRequest = false};

        /// <summary>
        /// Two zones with Id "wasabi" are equal even if their names or flags differ; a non-Zone
        /// argument, including null, gives false.
        /// </summary>
        public override bool Equals(object other)
        {
            return (other is Zone) && Id.Equals((other as Zone).Id);
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
