/*
 * Reads, writes, tests, deletes and lists values under one fixed key in HKEY_LOCAL_MACHINE, with
 * string and DWORD variants. Each call opens the key afresh and disposes it at the end. No
 * exception escapes: failures are logged through the trace object and show up only as a fallback
 * result such as an empty string, zero, false or an empty array. None of the methods creates the
 * key, so a write only logs an error until the key exists. SessionManager keeps its per-session
 * entries in this same key.
 */
using Microsoft.Win32;
using JalvaRa.Diagnostics;
using System;
using System.Reflection;

namespace SyncUpdateService
{
    /// <summary>
    /// Stateless static wrapper whose methods all work on the single key path below.
    /// </summary>
    class RegistryHelper
    {
        /// <summary>
        /// Path relative to HKEY_LOCAL_MACHINE; it has no hive prefix because OpenSubKey is called
        /// on Registry.LocalMachine.
        /// </summary>
        public const string MeldaRixSyncUpdateKey = @"SOFTWARE\Obrotro\MeldaRix\SyncUpdate";

        public const string MeldaRixSyncKey = @"SOFTWARE\Obrotro\MeldaRix\Sync";

        public const string VersionValueName = "Version";
        public const string VersionTimestampValueName = "VersionTimestamp";

        #region String RegistryValues

        public static void WriteStringValue(string name, string value)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            trace.Log("Value name: {0} value value: {1}", name, value);

            try
            {
                // ReadWriteSubTree opens the key writable. OpenSubKey returns null when the key is
                // missing, and a denied access throws, which the catch below logs.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(MeldaRixSyncUpdateKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    if (key != null)
                    {
                        // Creates the value or overwrites it, and stores it as REG_SZ whatever
                        // kind it had before.
                        key.SetValue(name, value, RegistryValueKind.String);
                    }
                    else
                    {
                        trace.Error("Failed to open HKLM registry key: {0}", MeldaRixSyncUpdateKey);
                    }
                }
            }
            catch (Exception e)
            {
                trace.Except(e);
            }
            trace.Exit();
        }

        public static string ReadStringValue(string name)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            trace.Log("Value name: {0}", name);

            // Fallback when the key or value is missing, has another kind, or reading throws, so
            // callers cannot tell these cases from a stored empty string.
            string result = string.Empty;

            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(MeldaRixSyncUpdateKey))
                {
                    if (key != null)
                    {
                        object value = key.GetValue(name);

                        // The null test comes first because GetValueKind throws for an absent
                        // name. A value of another kind under the same name, such as a DWORD, is
                        // treated as unreadable.
                        if (value != null && key.GetValueKind(name) == RegistryValueKind.String)
                        {
                            result = (string)value;
                        }
                        else
                        {
                            trace.Error("Failed to read HKLM registry value: {0}\\{1}", MeldaRixSyncUpdateKey, name);
                        }
                    }
                    else
                    {
                        trace.Error("Failed to open HKLM registry key: {0}", MeldaRixSyncUpdateKey);
                    }
                }
            }
            catch (Exception e)
            {
                trace.Except(e);
            }
            return result;
        }

        /// <summary>
        /// Uses the same checks as ReadStringValue, but an absent or non-string value is an
        /// expected answer and is not logged as an error; only a missing key is.
        /// </summary>
        public static bool CheckStringValueExist(string name)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool result = false;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(MeldaRixSyncUpdateKey))
                {
                    if (key != null)
                    {
                        object value = key.GetValue(name);

                        if (value != null && key.GetValueKind(name) == RegistryValueKind.String)
                        {
                            result = true;
                        }
                        else
                        {
                            result = false;
                        }
                    }
                    else
                    {
                        trace.Error("Failed to open HKLM registry key: {0}", MeldaRixSyncUpdateKey);
                    }
                }
            }
            catch (Exception e)
            {
                trace.Except(e);
            }
            trace.Log("Value name: {0} exist: {1}", name, result);

            trace.Exit();
            return result;
        }

        #endregion


        #region DWord RegistryValues

        public static void WriteDWordValue(string name, int value)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            trace.Log("Value name: {0} value value: {1}", name, value);

            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(MeldaRixSyncUpdateKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    if (key != null)
                    {
                        // The int is stored as a 32-bit REG_DWORD with its bit pattern kept, e.g.
                        // -1 is stored as 0xFFFFFFFF and ReadDWordValue returns -1 again.
                        key.SetValue(name, value, RegistryValueKind.DWord);
                    }
                    else
                    {
                        trace.Error("Failed to open HKLM registry key: {0}", MeldaRixSyncUpdateKey);
                    }
                }
            }
            catch (Exception e)
            {
                trace.Except(e);
            }
            trace.Exit();
        }

        public static int ReadDWordValue(string name)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            trace.Log("Value name: {0}", name);

            // Zero is also returned for a missing or non-DWORD value, so a stored 0 looks the same
            // as no value.
            int result = 0;

            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(MeldaRixSyncUpdateKey))
                {
                    if (key != null)
                    {
                        object value = key.GetValue(name);

                        if (value != null && key.GetValueKind(name) == RegistryValueKind.DWord)
                        {
                            // The unboxing cast is valid because GetValue returns a boxed int for
                            // REG_DWORD data, which the kind check has just confirmed.
                            result = (int)value;
                        }
                        else
                        {
                            trace.Error("Failed to read HKLM registry value: {0}\\{1}", MeldaRixSyncUpdateKey, name);
                        }
                    }
                    else
                    {
                        trace.Error("Failed to open HKLM registry key: {0}", MeldaRixSyncUpdateKey);
                    }
                }
            }
            catch (Exception e)
            {
                trace.Except(e);
            }
            return result;
        }

        /// <summary>
        /// DWORD counterpart of CheckStringValueExist: a string value with the same name counts as
        /// absent.
        /// </summary>
        public static bool CheckDWordValueExist(string name)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool result = false;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(MeldaRixSyncUpdateKey))
                {
                    if (key != null)
                    {
                        object value = key.GetValue(name);

                        if (value != null && key.GetValueKind(name) == RegistryValueKind.DWord)
                        {
                            result = true;
                        }
                        else
                        {
                            result = false;
                        }
                    }
                    else
                    {
                        trace.Error("Failed to open HKLM registry key: {0}", MeldaRixSyncUpdateKey);
                    }
                }
            }
            catch (Exception e)
            {
                trace.Except(e);
            }
            trace.Log("Value name: {0} exist: {1}", name, result);

            trace.Exit();
            return result;
        }

        #endregion


        public static void DeleteValue(string name)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            trace.Log("Value name: {0}", name);

            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(MeldaRixSyncUpdateKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    if (key != null)
                    {
                        // Throws when the value does not exist. The catch turns that into a logged
                        // exception, so deleting an absent name changes nothing but the log.
                        key.DeleteValue(name);
                    }
                    else
                    {
                        trace.Error("Failed to open HKLM registry key: {0}", MeldaRixSyncUpdateKey);
                    }
                }
            }
            catch (Exception e)
            {
                trace.Except(e);
            }
            trace.Exit();
        }

        public static string[] EnumerateValueNames()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // An empty array rather than null, so callers can iterate the result even when the key
            // cannot be opened.
            string[] result = new string[] { };

            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(MeldaRixSyncUpdateKey))
                {
                    if (key != null)
                    {
                        // Returns the names of every value in the key, including ones unrelated to
                        // sessions; callers filter them by prefix.
                        result = key.GetValueNames();
                    }
                    else
                    {
                        trace.Error("Failed to open HKLM registry key: {0}", MeldaRixSyncUpdateKey);
                    }
                }
            }
            catch (Exception e)
            {
                trace.Except(e);
            }
            trace.Exit();

            return result;
        }
    }
}
