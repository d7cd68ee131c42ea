/*
 * Finds interactive Windows sessions where the known user processes run from the install
 * directory, records each such session with its user's SID, and later starts the post-update
 * programs again in those sessions as that user. RetrieveSyncUserSessionInfos fills the
 * session-to-SID map from a live scan. WriteSyncUserSessionInfosToRegistry stores it as prefixed
 * values through RegistryHelper, and ReadSyncUserSessionsFromRegistry rebuilds it from them, so
 * the map can outlive this process. RestartSyncUserProcesses works only from the map, so one of
 * the two fill methods must run first. DeleteSyncUserSessionInfosFromRegistry removes the stored
 * entries.
 */
using Microsoft.Win32.SafeHandles;
using JalvaRa;
using JalvaRa.Diagnostics;
using JalvaRa.Interop.Windows;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace SyncUpdateService
{
    /// <summary>
    /// The map below is the only instance state; the session and process lookup helpers are static
    /// and need no instance.
    /// </summary>
    public class SessionManager    
    {
        /// <summary>
        /// Prefix for value names that each hold one session, followed by the session id as decimal
        /// text; e.g. session 2 is stored as SessionId_2 with the SID string as data.
        /// </summary>
        protected const string SessionIdPrefixInRegistry = "SessionId_";

        /// <summary>
        /// Builds the user's environment variables from the token. Passing false for bInherit keeps
        /// the service's own variables out of the block.
        /// </summary>
        [DllImport("userenv.dll", SetLastError = true)]
        public static extern Boolean CreateEnvironmentBlock(
            ref IntPtr lpEnvironment,
            IntPtr hToken,
            Boolean bInherit
        );

        /// <summary>
        /// Frees a block made by CreateEnvironmentBlock. It is called in a finally block, so the
        /// block is released on every path.
        /// </summary>
        [DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern Boolean DestroyEnvironmentBlock(
            IntPtr lpEnvironment
        );

        /// <summary>
        /// Maps session id to the user SID in string form. Both fill methods clear it first, so it
        /// holds only the latest scan or registry load.
        /// </summary>
        protected Dictionary<int, string> _syncUserSessionIdToUserSid = new Dictionary<int, string>();

        public SessionManager()
        {
        }

        public void RetrieveSyncUserSessionInfos()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                _syncUserSessionIdToUserSid.Clear();

                // On failure the map stays empty, so later writes and restarts do nothing.
                if (!Wtsapi32.WTSEnumerateSessions(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, out WTS_SESSION_INFO[] sessions))
                {
                    trace.Error("Wtsapi32.WTSEnumerateSessions failed with last error: {0}", Marshal.GetLastWin32Error());
                }
                else
                {
                    // The process list is taken once before the loop, so every session is matched
                    // against the same snapshot.
                    Dictionary<int, List<string>> allRunningSyncUserProcessNamesBySessionId = GetAllRunningSyncUserProcessNamesBySessionId();

                    foreach (WTS_SESSION_INFO session in sessions)
                    {
                        trace.Log("Found session with sessionId: {0} state: {1} winStationName: {2}",
                            session.SessionId, session.State, session.WinStationName);

                        if (IsUserSession(session))
                        {
                            trace.Log("Found user session with sessionId: {0}", session.SessionId);

                            // May be an empty string when no user token can be obtained; it is
                            // stored as it is if processes are found.
                            string userSid = UserSidFromSessionId((int)session.SessionId);

                            trace.Log("Found user session with sessionId: {0} userSid: {1}", session.SessionId, userSid);


                            // Only user sessions running at least one known process from the
                            // install directory are recorded; other user sessions are left out.
                            if (allRunningSyncUserProcessNamesBySessionId.ContainsKey((int)session.SessionId))
                            {
                                // Comma-joined list used only for the log line below, e.g.
                                // [a.exe,b.exe].
                                string joinedProcessNames = "";
                                List<string> userProcessNames = allRunningSyncUserProcessNamesBySessionId[(int)session.SessionId];


                                bool first = true;
                                foreach (string name in userProcessNames)
                                {
                                    if (first)
                                    {
                                        first = false;
                                    }
                                    else
                                    {
                                        joinedProcessNames += ",";
                                    }
                                    joinedProcessNames += name;
                                }

                                // Found SyncUserProcess running in this session
                                trace.Log("Found SyncUserProcess(es) running for sessionId: {0} processes: [{1}]",
                                    session.SessionId, joinedProcessNames);

                                // Assigns through the indexer rather than Add, so a session id
                                // seen twice overwrites its entry instead of throwing.
                                _syncUserSessionIdToUserSid[(int)session.SessionId] = userSid;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                trace.Except(e);
            }

            trace.Exit();
        }

        /// <summary>
        /// Live view of the map's keys; it changes when the map is cleared or refilled.
        /// </summary>
        public Dictionary<int, string>.KeyCollection SyncUserSessionIds
        {
            get
            {
                return _syncUserSessionIdToUserSid.Keys;
            }
        }

        /// <summary>
        /// Identity of the first session in the map's enumeration order. It is null when the map is
        /// empty or that session's token cannot be read. Each call builds a new disposable identity
        /// that the caller owns.
        /// </summary>
        public WindowsIdentity SyncUserSessionId
        {
            get
            {
                if (SyncUserSessionIds.Count <= 0)
                {
                    return null;
                }
                else
                {
                    // WindowsIdentity is not thread safe so we create one and 
                    // return it on every request
                    return WindowsIdentityFromSessionId(SyncUserSessionIds.First());
                }
            }
        }

        public Dictionary<int, string>.ValueCollection SyncUserSids
        {
            get
            {
                return _syncUserSessionIdToUserSid.Values;
            }
        }

        public List<KeyValuePair<int, string>> SyncUserSessionIdSids
        {
            get
            {
                // Copies the pairs, so the returned list stays unchanged when the map is later
                // cleared or refilled.
                List<KeyValuePair<int, string>> sessionInfos = new List<KeyValuePair<int, string>>(_syncUserSessionIdToUserSid.Count);

                foreach (KeyValuePair<int, string> pair in _syncUserSessionIdToUserSid)
                {
                    sessionInfos.Add(pair);
                }
                return sessionInfos;
            }
        }

        public void WriteSyncUserSessionInfosToRegistry()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                // Writes one value per entry and removes none, so SessionId_ values from earlier
                // writes stay until DeleteSyncUserSessionInfosFromRegistry runs.
                foreach (KeyValuePair<int, string> pair in _syncUserSessionIdToUserSid)
                {
                    RegistryHelper.WriteStringValue(SessionIdPrefixInRegistry + pair.Key, pair.Value);
                }
            }
            catch (Exception e)
            {
                trace.Except(e);
            }

            trace.Exit();
        }

        public void ReadSyncUserSessionsFromRegistry()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            _syncUserSessionIdToUserSid.Clear();

            try
            {
                string[] valueNames = RegistryHelper.EnumerateValueNames();
                foreach (string valueName in valueNames)
                {
                    // Only names containing the prefix are treated as sessions; other values in
                    // the key are skipped.
                    if (valueName.Contains(SessionIdPrefixInRegistry))
                    {
                        // Strips the 10-character prefix and parses the rest, e.g. SessionId_3
                        // gives 3. A remainder that is not a number throws, and the outer catch
                        // ends the load with the entries read so far.
                        int sessionId = int.Parse(valueName.Substring(SessionIdPrefixInRegistry.Length));
                        string userSid = RegistryHelper.ReadStringValue(valueName);
                        // Add throws on a repeated id, e.g. SessionId_3 and SessionId_03 both give
                        // 3. That also ends the load through the outer catch.
                        _syncUserSessionIdToUserSid.Add(sessionId, userSid);
                    }
                }
            }
            catch (Exception e)
            {
                trace.Except(e);
            }

            trace.Exit();
        }

        public void DeleteSyncUserSessionInfosFromRegistry()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                string[] valueNames = RegistryHelper.EnumerateValueNames();
                foreach (string valueName in valueNames)
                {
                    if (valueName.Contains(SessionIdPrefixInRegistry))
                    {
                        // Each matching value is deleted separately. A failure on one is logged
                        // inside RegistryHelper and does not stop the loop.
                        RegistryHelper.DeleteValue(valueName);
                    }
                }
            }
            catch (Exception e)
            {
                trace.Except(e);
            }

            trace.Exit();
        }

        public void RestartSyncUserProcesses()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Works from the map alone; if neither fill method has run, nothing is started.
            foreach (KeyValuePair<int, string> pair in _syncUserSessionIdToUserSid)
            {
                int sessionId = pair.Key;
                string userSid = pair.Value;

                // Zero marks a handle not yet obtained, so the finally block frees only what this
                // iteration acquired.
                IntPtr pSessionToken = IntPtr.Zero;
                IntPtr pUserEnvironment = IntPtr.Zero;

                trace.Log("Restarting Sync User processes for sessionId: {0} userSid: {1}", 
                                                sessionId, userSid);

                try
                {
                    // Checks that the same user is still logged on to the session. A different
                    // user, or no user (empty SID), means nothing is started in that session.
                    string currentSessionUserSid = UserSidFromSessionId(sessionId);

                    if (userSid != currentSessionUserSid)
                    {
                        trace.Log(FunctionTraceLevel.FunctionTraceVeryNotable, "Session user SID does not match stored session user SID => do not restart Sync User Processes sessionId: {0} UserSid: {1} Stored UserSid: {2}", 
                            sessionId, currentSessionUserSid, userSid);
                    }
                    else
                    { 
                        // Get Session user token
                        if (!Wtsapi32.WTSQueryUserToken((uint)sessionId, out pSessionToken))
                        {
                            trace.Error("Wtsapi32.WTSQueryUserToken failed with last error: {0}", Marshal.GetLastWin32Error());
                            // The continue still runs the finally block, so any handle acquired so
                            // far is released.
                            continue;
                        }

                        // Fiind user's environemnt
                        if (!CreateEnvironmentBlock(ref pUserEnvironment, pSessionToken, false))
                        {
                            trace.Error("Userenv.CreateEnvironmentBlock failed with last error: {0}", Marshal.GetLastWin32Error());
                            continue;
                        }

                        //  Find Install Path
                        foreach (string name in SyncUserProcessInfo.NamesAfterUpdate)
                        {
                            // Each program is started from the directory of the running
                            // executable, e.g. directory D and name a.exe give D\a.exe.
                            string filePath = GetSyncInstallPath() + Path.DirectorySeparatorChar + name;

                            // No command line is passed, so the program runs without arguments. A
                            // failed launch is logged inside, and the next name is still tried.
                            StartSyncUserProcess(sessionId, pSessionToken, pUserEnvironment, filePath, null);
                        }
                    }
                }
                catch (Exception e)
                {
                    trace.Except(e);
                }
                finally
                {
                    if (pSessionToken != IntPtr.Zero)
                    {
                        Kernel32.CloseHandle(pSessionToken);
                    }
                    if (pUserEnvironment != IntPtr.Zero)
                    {
                        DestroyEnvironmentBlock(pUserEnvironment);
                    }
                }
            }

            trace.Exit();
        }

        /// <summary>
        /// Launches one program in the given session as the token's user. The token and environment
        /// block are borrowed: the caller keeps ownership and frees them.
        /// </summary>
        public void StartSyncUserProcess(int sessionId, IntPtr pUserToken, IntPtr pUserEnvironment, String applicationName, string commandLine)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            trace.Log("Starting in-session SyncUserProcess sessionId: {0} applicationpName: {1} commandLine: {2}",
                sessionId, applicationName != null ? applicationName : "<null>", commandLine != null ? commandLine : "<null>");

            try
            {
                STARTUPINFO startupInfo = new STARTUPINFO();

                // Win32 requires cb and nLength to hold the structure sizes before the call.
                startupInfo.cb = (uint)Marshal.SizeOf(startupInfo);

                PROCESS_INFORMATION processInfo = new PROCESS_INFORMATION();
                SECURITY_ATTRIBUTES processSecurity = new SECURITY_ATTRIBUTES();
                SECURITY_ATTRIBUTES threadSecurity = new SECURITY_ATTRIBUTES();

                processSecurity.nLength = (uint)Marshal.SizeOf(processSecurity);
                threadSecurity.nLength = (uint)Marshal.SizeOf(threadSecurity);

                // Needed because CreateEnvironmentBlock produces a Unicode block; without this
                // flag the block would be read as ANSI.
                uint dwCreationFlags = (uint)STARTUPINFOCreate.CREATE_UNICODE_ENVIRONMENT;

                // A null current directory makes the child inherit this process's current
                // directory. False for handle inheritance keeps this process's handles out of the
                // child.
                if (!Advapi32.CreateProcessAsUser(
                    pUserToken,
                    applicationName,
                    commandLine,
                    ref processSecurity,
                    ref threadSecurity,
                    false,
                    dwCreationFlags,
                    pUserEnvironment,
                    null,
                    ref startupInfo,
                    out processInfo))
                {
                    trace.Error("Advapi32.CreateProcessAsUser failed with last error: {0}", Marshal.GetLastWin32Error());
                }

            }
            catch (Exception e)
            {
                trace.Except(e);
            }

            trace.Exit();
        }

        /// <summary>
        /// Active, shadowed and disconnected sessions count as user sessions, so a user who
        /// disconnected without logging off is included. The station named Services is excluded.
        /// E.g. a disconnected console session gives true and a listening session gives false.
        /// </summary>
        public static bool IsUserSession(WTS_SESSION_INFO session)
        {
            if (session.State == WTS_CONNECTSTATE_CLASS.WTSActive ||
                session.State == WTS_CONNECTSTATE_CLASS.WTSShadow ||
                session.State == WTS_CONNECTSTATE_CLASS.WTSDisconnected)
            {
                if (session.WinStationName != "Services")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the SID in S-1-5-... string form, or an empty string when the session has no
        /// user token or the identity cannot be built.
        /// </summary>
        public static string UserSidFromSessionId(int sessionId)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            string result = string.Empty;

            if (Wtsapi32.WTSQueryUserToken((uint)sessionId, out IntPtr token))
            {
                try
                {
                    // The identity is disposed as soon as its SID has been read, and the token is
                    // closed in the finally block.
                    using (WindowsIdentity windowsIdentity = new WindowsIdentity(token))
                    {
                        result = windowsIdentity.User.ToString();
                    }
                }
                catch (Exception e)
                {
                    trace.Except(e);
                }
                finally
                {
                    if (token != IntPtr.Zero)
                    {
                        Kernel32.CloseHandle(token);
                    }
                }
            }
            else
            {
                trace.Error("Wtsapi32.WTSQueryUserToken failed with last error: {0}", Marshal.GetLastWin32Error());
            }

            trace.Exit();

            return result;
        }

        /// <summary>
        /// Returns a new identity or null. The WindowsIdentity constructor duplicates the token, so
        /// closing the original handle here leaves the identity usable.
        /// </summary>
        public static WindowsIdentity WindowsIdentityFromSessionId(int sessionId)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            WindowsIdentity windowsIdentity = null;

            if (Wtsapi32.WTSQueryUserToken((uint)sessionId, out IntPtr token))
            {
                try
                {
                    windowsIdentity = new WindowsIdentity(token);
                }
                catch (Exception e)
                {
                    trace.Except(e);
                }
                finally
                {
                    if (token != IntPtr.Zero)
                    {
                        Kernel32.CloseHandle(token);
                    }
                }
            }
            else
            {
                trace.Error("Wtsapi32.WTSQueryUserToken failed with last error: {0}", Marshal.GetLastWin32Error());
            }

            if (windowsIdentity != null)
            {
                trace.Log("Succeeded to obtain WindowsIdentity with UserSid: {0} for sessionId: {1}", windowsIdentity.User.ToString(), sessionId);
            }
            else
            {
                trace.Error("Failed to obtain WidowsIdentity for sessionId: {0}", sessionId);
            }
            trace.Exit();

            return windowsIdentity;
        }

        public static string GetSyncInstallPath()
        {
            // Directory of this process's main executable. Both the process scan and the restart
            // look for the user programs there.
            return Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
        }

        /// <summary>
        /// Maps session id to the lowercased file names of running processes whose name is in the
        /// before-update list and whose path contains the install directory. Sessions with no such
        /// process are absent from the result.
        /// </summary>
        public static Dictionary<int, List<string>> GetAllRunningSyncUserProcessNamesBySessionId()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            Dictionary<int, List<string>> sessionIdToSyncUserProcessNames = new Dictionary<int, List<string>>();

            string syncInstallPath = SessionManager.GetSyncInstallPath();
            // The set holds lowercase names, so the lowercased file name below matches regardless
            // of case.
            HashSet<string> names = SyncUserProcessInfo.NamesBeforeUpdateHashSet;

 
            foreach (string str in names)
            {
                trace.Log("Known SyncUserProcess name: {0}", str);
            }

            try
            {
                Process[] processes = Process.GetProcesses();
                trace.Log("Total number of processes running: {0}", processes.Length);

                foreach (Process process in processes)
                {
                    try
                    {
                        // MainModule throws for processes this process cannot open, such as
                        // protected ones. The inner catch skips only that process and logs it at a
                        // verbose level.
                        string filePath = process.MainModule.FileName;

                        string fileName = Path.GetFileName(filePath);
                        fileName = fileName.ToLower();

                        trace.Log(FunctionTraceLevel.FunctionTraceFunctionEnterExit + 3, "Found process: {0}", fileName);

                        // Only return names if they match any of the SyncUserProcessNames before update and before installer has run
                        if (names.Contains(fileName))
                        {
                            // Case-sensitive substring test on the full path, so a same-named
                            // process started from another directory is not counted.
                            if (filePath.Contains(syncInstallPath))
                            {
                                trace.Log("Adding SyncUserProcess: {0} for sessionId: {1}", fileName, process.SessionId);
                                if (sessionIdToSyncUserProcessNames.ContainsKey(process.SessionId))
                                {
                                    sessionIdToSyncUserProcessNames[process.SessionId].Add(fileName);
                                }
                                else
                                {
                                    List<string> sessionProcessNames = new List<string>();
                                    sessionProcessNames.Add(fileName);
                                    sessionIdToSyncUserProcessNames[process.SessionId] = sessionProcessNames;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        trace.Log(FunctionTraceLevel.FunctionTraceFunctionEnterExit + 3,
                            "Ignored process with name: {0}", process.ProcessName);
                    }
                }
            }
            catch (Exception e)
            {
                trace.Except(e);
            }

            trace.Exit();

            return sessionIdToSyncUserProcessNames;
        }
    }
}
