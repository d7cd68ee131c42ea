using System;

namespace Obrotro.MeldaRix.GarsaVan
{
    public class Progress
    {
        internal SyncJob Job { get; private set; }
        public Int64 Done { get; protected set; }
        public Int64 Total { get; protected set; }
        protected DateTime LastUpdated;

        /// <summary>
        /// this ctor is only for darwin propertylist serializanda, do not use
        /// </summary>
        public Progress() { }

        /// <summary>
        /// Job can be set only here, so it stays null when the parameterless constructor is used.
        /// </summary>
        public Progress(SyncJob job)
        {
            Job = job;
        }
    }
}
