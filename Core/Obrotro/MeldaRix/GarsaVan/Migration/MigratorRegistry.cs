/*
 * Writes each job root's new location into stored settings by calling
 * SetInRegistryNewJobRootLocation once per root, in list order. A root whose update reports
 * failure is logged and the rest still run. An exception from that call is not caught here and
 * propagates after the trace exits. Migrate returns true whenever it returns.
 */
using System.Collections.Generic;
using SyncCommon.Settings;

using JalvaRa.Diagnostics;
using JalvaRa.API;

namespace Obrotro.MeldaRix.GarsaVan.Migration
{
    internal class MigratorRegistry : Migrator
    {
        private List<JobRootToMigrate> _jobRoots;

        internal MigratorRegistry(List<JobRootToMigrate> jobRoots)
        {
            _jobRoots = jobRoots;
        }

        public bool Migrate()
        {
            RenameLocalPathsInRegistry();
            return true;
        }

        private void RenameLocalPathsInRegistry()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            try
            {
                foreach (JobRootToMigrate jobRoot in _jobRoots)
                {
                    if (!jobRoot.SetInRegistryNewJobRootLocation())
                    {
                        trace.Error("Failed to rename local path in Registry for root {0}", jobRoot.RootType);
                    }
                }
            }
            finally
            {
                trace.Exit();
            }
        }
    }
}
