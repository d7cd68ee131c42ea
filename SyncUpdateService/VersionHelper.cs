/*
 * Stores the running assembly's version and a UTC timestamp under two registry value names, reads
 * them back as a VersionInfo, and checks stored info against the running version and the clock.
 * Writing turns both fields into strings, and reading parses them back with Version and
 * DateTime.Parse. Callers can check IsVersionInfoWrittenInRegistry before reading to tell a
 * missing record from a stored one.
 */
using System;
using System.Reflection;
using JalvaRa.Diagnostics;

namespace SyncUpdateService
{
    class VersionHelper
    {
        protected const String VersionValueName = "Version";
        protected const String VersionTimestampValueName = "VersionTimestampUTC";

        /// <summary>
        /// Taken from the executing assembly on each access, so every comparison here uses the
        /// running build's version.
        /// </summary>
        public static Version ExecutingVersion => Assembly.GetExecutingAssembly().GetName().Version;

        public static void WriteCurrentVersionInfoToRegistry()
        {
            var functionTrace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            var currentVersion = ExecutingVersion;
            var currentTimeUtc = DateTime.UtcNow;

            functionTrace.Log(FunctionTraceLevel.info, "CurrentVersion: {0} CurrentTimeUTC: {1}", currentVersion, currentTimeUtc);

            WriteVersionInfoToRegistry(new VersionInfo(currentVersion, currentTimeUtc));

            functionTrace.Exit();
        }

        public static void WriteVersionInfoToRegistry(VersionInfo versionInfo)
        {
            var functionTrace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            RegistryHelper.WriteStringValue(VersionValueName, versionInfo.Version.ToString());
            RegistryHelper.WriteStringValue(VersionTimestampValueName, versionInfo.Timestamp.ToString());

            functionTrace.Exit();
        }

        public static VersionInfo ReadVersionInfoFromRegistry()
        {
            var functionTrace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // These defaults come back unchanged if either value is missing or fails to parse, so
            // a failed read looks like a freshly written record of the running version.
            var versionInfo = new VersionInfo(ExecutingVersion, DateTime.UtcNow);

            try
            {
                var version = new Version(RegistryHelper.ReadStringValue(VersionValueName));
                var timestamp = DateTime.Parse(RegistryHelper.ReadStringValue(VersionTimestampValueName));

                // Assigned only after both parses succeed, so the result never mixes a stored
                // version with a default timestamp.
                versionInfo.Version = version;
                versionInfo.Timestamp = timestamp;
            }
            catch (Exception e)
            {
                functionTrace.Except(e);
            }
            
            functionTrace.Exit();
            return versionInfo;            
        }

        public static Boolean IsVersionInfoWrittenInRegistry()
        {
            return (RegistryHelper.CheckStringValueExist(VersionValueName) && RegistryHelper.CheckStringValueExist(VersionTimestampValueName));
        }

        public static Boolean IsVersionInfoVersionOlderThanExecutingVersion(VersionInfo versionInfo)
        {
            if (versionInfo.Version < ExecutingVersion)
            {
                return true;
            }

            return false;
        }

        public static Boolean IsVersionInfoTimestampOlderThanOneHour(VersionInfo versionInfo)
        {
            // Exactly 60 minutes returns false, and a timestamp in the future gives a negative
            // span, which also returns false.
            if ((DateTime.UtcNow - versionInfo.Timestamp).TotalMinutes > 60.0)
            {
                return true;
            }

            return false;
        }
    }
}
