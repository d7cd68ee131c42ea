/*
 * Tracks paths that are being written, in a thread-safe dictionary keyed with the file-system
 * comparer. A path is added when writing starts. When writing ends, the entry is either removed at
 * once or switched into a short lingering period that records the file's last write time.
 * IsUnderConstruction still reports a lingering path as busy while the file stays untouched, and
 * removes entries whose linger period has passed.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using JalvaRa.Diagnostics;

namespace Obrotro.MeldaRix.GarsaVan
{
    /// <summary>
    /// Maintains live collection of files under construction
    /// the collection may indicate a lingering completion for these files 
    /// </summary>
    class UnderConstructionCollection
    {
        private readonly ConcurrentDictionary<string, UnderConstructionEntry> FilesUnderConstruction = new ConcurrentDictionary<string, UnderConstructionEntry>(Globals.FileSystemStringComparer);

        public void AddToUnderConstruction(string fullPath)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Spin);

            var info = new UnderConstructionEntry();
            // Any existing entry is replaced with a fresh one, which clears earlier lingering
            // state and restarts the added time.
            FilesUnderConstruction.AddOrUpdate(fullPath, info, (k, curr) => info);

            ft.Exit("Added {0}", fullPath);
        }

        public bool RemoveFromUnderConstruction(string fullPath, FileSystemInfo lingerWithMatch = null, uint underConstructionLingerSeconds = 2)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Spin);

            bool deleted;
            UnderConstructionEntry info;
            // With match info and an existing entry, the entry stays and only starts lingering, so
            // false is returned. For example, at t=0 with the default 2 seconds, queries before
            // t=2 see it as lingering.
            if (lingerWithMatch != null && FilesUnderConstruction.TryGetValue(fullPath, out info))
            {
                deleted = false;
                info.Linger(lingerWithMatch, underConstructionLingerSeconds);
            }
            else
            {
                deleted = FilesUnderConstruction.TryRemove(fullPath, out info);
                if (!deleted)
                    ft.Error("file {0} is not underconstruction", fullPath);
            }

            ft.Exit("For {0} {1}removed = {2}, {3}", fullPath, lingerWithMatch == null ? "" : "with linger info, ", deleted, info);
            return deleted;
        }

        public bool IsUnderConstruction(string fullPath, bool ignoreLingering = false)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Spin);

            UnderConstructionEntry info;
            bool underConstruction = FilesUnderConstruction.TryGetValue(fullPath, out info);
            if (underConstruction)
            {
                // Expired entries are removed here, on query. An unexpired lingering entry counts
                // only while ignoreLingering is false and the file's last write time still equals
                // the recorded one.
                if (info.LingeringOver)
                {
                    FilesUnderConstruction.TryRemove(fullPath, out info);
                    ft.Log("file {0} has been lingering {1}, but now removed", fullPath, info);
                    underConstruction = false;
                }
                else if (info.Lingering)
                    underConstruction = !ignoreLingering && info.FileUnchanged(fullPath);
            }

            ft.Exit("Found {0} for {1}{2}, {3}", underConstruction, fullPath, ignoreLingering ? " with ignoreLingering" : "", info);
            return underConstruction;
        }
    }
}
