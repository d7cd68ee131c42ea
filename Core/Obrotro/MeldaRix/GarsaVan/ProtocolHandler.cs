/*
 * Turns one JSON request string into one serialized response string by dispatching on the
 * request's "command" value to a handler that calls the sync engine service. The constructor
 * parses the request once into a JsonData tree, and Run, called afterwards, reads "command", picks
 * a handler and returns whatever that handler produces. Handlers read the shared tree through
 * GetString and GetInt32 and pass any "localPath" through LongPathName. Each then calls the engine
 * with out parameters and serializes either the engine's failure code alone or a success code with
 * the payload. A static lock means no two Run calls execute at the same time in one process.
 */
using System;
using System.IO;
using System.Reflection;
using JalvaRa;
using JalvaRa.Diagnostics;
using JalvaRa.SyncEngine;
using SyncCommon.Settings;
using LitJson;

namespace Obrotro.MeldaRix.GarsaVan
{
    internal class ProtocolHandler
    {
        /// <summary>
        /// Parsed request shared by every handler. It is set once in the constructor and read only
        /// through GetString and GetInt32.
        /// </summary>
        private readonly JsonData _jsonObject;

        /// <summary>
        /// Wire names of the commands. Run matches the request's "command" string against these in
        /// a case-sensitive switch, so "getjobforpath" falls to the default branch and yields
        /// Common_Unimplemented.
        /// </summary>
        private const string CommandGetJobForPath = "GetJobForPath";
        private const string CommandGetHomeOrFirstJob = "GetHomeOrFirstJob";
        private const string CommandGetFileStates = "GetFileStates";
        private const string CommandGetFolderSupportsVersions = "GetFolderSupportsVersions";
        private const string CommandGetFileLockOwnerUserName = "GetFileLockOwnerUserName";
        private const string CommandCheckOutFile = "CheckOutFile";
        private const string CommandCheckInFile = "CheckInFile";
        private const string CommandGetFileLink = "GetFileLink";
        private const string CommandGetFolderUrl = "GetFolderUrl";
        private const string CommandPrepareForLogoff = "PrepareForLogoff";
        private const string CommandGetCicoState = "GetCicoState";
        private const string CommandGetJobState = "GetJobState";
        private const string CommandGetInfoForPath = "GetInfoForPath";
        private const string CommandMoveToMeldaRix = "MoveToMeldaRix";
        private const string CommandIsSyncConfigured = "IsSyncConfigured";

        /// <summary>
        /// Engine that every handler calls. The caller supplies it; this class never creates or
        /// replaces it.
        /// </summary>
        private readonly SyncEngineService _syncEngineService;

        /// <summary>
        /// Static, so one lock is shared by all ProtocolHandler instances rather than one per
        /// request. Requests handled on different threads therefore run their commands one after
        /// the other.
        /// </summary>
        private static readonly object RunLock = new object();

        /// <summary>
        /// Parses the whole request up front, so JSON parse errors surface from this constructor
        /// rather than from Run.
        /// </summary>
        public ProtocolHandler(SyncEngineService syncEngineService, string jsonString)
        {
            _jsonObject = JsonMapper.ToObject(jsonString);
            _syncEngineService = syncEngineService;
        }

        public string Run()
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Verbose);
            // Reading the command and every engine call a handler makes happen inside the lock.
            // The trace is entered before the lock is taken.
            lock (RunLock)
            {
                string str;
                // A request without "command", or with a non-string value there, is answered with
                // Common_ArgError before any handler runs.
                if (!GetString("command", out str))
                {
                    trace.Error("Invalid JSON Protocol. command key error.");
                    trace.Exit();
                    return ResponseSerializer.FromResult(SfResult.Common_ArgError); // Common ARG Error
                }

                string result;

                switch (str)
                {
                    case CommandGetJobForPath:
                        result = GetJobForPath();
                        break;
                    case CommandGetHomeOrFirstJob:
                        result = GetHomeOrFirstJob();
                        break;
                    case CommandGetFileStates:
                        result = GetFileStates();
                        break;
                    case CommandGetFolderSupportsVersions:
                        result = GetFolderSupportsVersions();
                        break;
                    case CommandGetJobState:
                        result = GetJobState();
                        break;
                    case CommandGetFileLockOwnerUserName:
                        result = GetFileLockOwnerUserName();
                        break;
                    case CommandMoveToMeldaRix:
                        result = MoveToMeldaRix();
                        break;
                    case CommandCheckOutFile:
                        result = CheckOutFile();
                        break;
                    case CommandCheckInFile:
                        result = CheckInFile();
                        break;
                    case CommandGetFileLink:
                        result = GetFileLink();
                        break;
                    case CommandGetFolderUrl:
                        result = GetFolderUrl();
                        break;
                    case CommandPrepareForLogoff:
                        result = PrepareForLogoff();
                        break;
                    case CommandGetCicoState:
                        result = GetCicoState();
                        break;
                    case CommandGetInfoForPath:
                        result = GetInfoForPath();
                        break;
                    case CommandIsSyncConfigured:
                        result = IsSyncConfigured();
                        break;
                    // Any name not listed above, including an empty string, gets
                    // Common_Unimplemented. This differs from the Common_ArgError returned when
                    // the key is absent.
                    default:
                        result = ResponseSerializer.FromResult(SfResult.Common_Unimplemented); // Unsupported method;
                        break;
                }
                trace.Exit();
                return result;
            }
        }

        /// <summary>
        /// Reads a top-level key as a string. Both the lookup and the cast sit inside the try, so
        /// any exception from either returns false with value left as string.Empty. On true, value
        /// is whatever the cast produced, which can be null for a JSON null.
        /// </summary>
        private bool GetString(string key, out string value)
        {
            value = string.Empty;
            try
            {
                value = (string)_jsonObject[key];
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Normalizes a path only when it contains '~', by passing it through DirectoryInfo and
        /// returning its FullName. Paths without '~', relative ones included, come back untouched.
        /// </summary>
        private string LongPathName(string path) {
            try {
                if (path.Contains("~")) {
                    var dirInfo = new DirectoryInfo(path);
                    return dirInfo.FullName;
                }
            }
            catch (Exception) {
            }
            // Reached when there is no '~' or when anything in the try threw. A null input throws
            // on Contains, is caught, and comes back as null.
            return path;
        }

        /// <summary>
        /// Same pattern as GetString, but for an integer. value stays 0 whenever the lookup or cast
        /// throws, for example on a string "5", so callers must check the return value rather than
        /// treat 0 as absent.
        /// </summary>
        private bool GetInt32(string key, out int value)
        {
            value = 0;
            try
            {
                value = (int)_jsonObject[key];
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Resolves the sync job for localPath and serializes the job only on success. On failure
        /// only the engine's code is returned.
        /// </summary>
        private string GetJobForPath()
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            try {
                string localPath;
                if (!GetString("localPath", out localPath))
                    return ResponseSerializer.FromResult(SfResult.Common_ArgError);// Common ARG Error;

                localPath = LongPathName(localPath);

                SyncJob job;
                // The flags are fixed here, so a request cannot change them. startIfNeeded is
                // true, whereas GetHomeOrFirstJob passes false.
                var res = _syncEngineService.GetJobForPath(localPath, out job, true /* isSyncFolderOnly */, true /* startIfNeeded */, false /* supportAutoDownloadAndUpload */);
                return res == SfResult.Common_Success
                    ? ResponseSerializer.FromSyncJob(SfResult.Common_Success, job)
                    : ResponseSerializer.FromResult(res);
            } finally {
                trace.Exit();
            }
        }

        /// <summary>
        /// Reads no request keys; the engine alone chooses which job to return.
        /// </summary>
        private string GetHomeOrFirstJob()
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            try {
                SyncJob job;
                var res = _syncEngineService.GetHomeOrFirstJob(out job, true /* isSyncFolderOnly */, false /* startIfNeeded */);
                return res == SfResult.Common_Success
                    ? ResponseSerializer.FromSyncJob(SfResult.Common_Success, job)
                    : ResponseSerializer.FromResult(res);
            } finally {
                trace.Exit();
            }
        }

        /// <summary>
        /// Looks up the file state for the normalized path and logs both the path and the state at
        /// verbose trace level.
        /// </summary>
        private string GetFileStates() {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Verbose);
            try {
                string localPath;
                if (!GetString("localPath", out localPath))
                    return ResponseSerializer.FromResult(SfResult.Common_ArgError);// Common ARG Error;

                SfFileState state;

                localPath = LongPathName(localPath);
                trace.Log("LocalPath: {0}", localPath);

                var result = _syncEngineService.GetFileState(localPath, out state);
                // This is logged before the result is checked, so on failure it records whatever
                // the engine left in the out parameter.
                trace.Log("State: {0}", state);

                return result == SfResult.Common_Success
                            ? ResponseSerializer.FromFileState(SfResult.Common_Success, state)
                            : ResponseSerializer.FromResult(result);

            } finally {
                trace.Exit();
            }
        }

        /// <summary>
        /// Returns the check-in/check-out state for a path. GetInfoForPath makes the same engine
        /// call with the same flag.
        /// </summary>
        private string GetCicoState() {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Verbose);
            try {
                string localPath;
                if (!GetString("localPath", out localPath))
                    return ResponseSerializer.FromResult(SfResult.Common_ArgError);// Common ARG Error;

                localPath = LongPathName(localPath);
                trace.Log("LocalPath: {0}", localPath);
                SFCheckedOutState state;
                var result = _syncEngineService.GetCicoState(localPath, out state, true);

                return result == SfResult.Common_Success
                            ? ResponseSerializer.FromCicoState(SfResult.Common_Success, state)
                            : ResponseSerializer.FromResult(result);
            } finally {
                trace.Exit();
            }
        }

        private string GetFolderSupportsVersions() {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Verbose);
            try {
                string localPath;
                if (!GetString("localPath", out localPath))
                    return ResponseSerializer.FromResult(SfResult.Common_ArgError);// Common ARG Error;

                localPath = LongPathName(localPath);

                bool supportAutoDownloadAndUpload;
                // The out flag is serialized only on success. On failure it is ignored and only
                // the code is sent.
                var result = _syncEngineService.GetFolderSupportsVersions(localPath, out supportAutoDownloadAndUpload, true);

                return result == SfResult.Common_Success
                            ? ResponseSerializer.FromFolderSupportsVersions(SfResult.Common_Success, supportAutoDownloadAndUpload)
                            : ResponseSerializer.FromResult(result);
            } finally {
                trace.Exit();
            }
        }

        /// <summary>
        /// Unlike the path commands, this one takes an integer "jobId". A string id such as "7"
        /// fails GetInt32 and gives Common_ArgError.
        /// </summary>
        private string GetJobState()
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            try {
                int jobId;
                if (!GetInt32("jobId", out jobId))
                    return ResponseSerializer.FromResult(SfResult.Common_ArgError);// Common ARG Error;

                SyncJob job;
                var res = _syncEngineService.GetJobById(jobId, out job);

                // job is read only after this check, so a failed lookup never dereferences it.
                if (res != SfResult.Common_Success)
                    return ResponseSerializer.FromResult(res);

                // Only two states exist: a job with StopSyncing set is reported as Stopped, and
                // every other job that was found as Running.
                var state = (job.StopSyncing) ? GarsaVanJobState.Stopped : GarsaVanJobState.Running;
                return ResponseSerializer.FromJobState(SfResult.Common_Success, state);
            } finally {
                trace.Exit();
            }
        }

        /// <summary>
        /// Gets a link for the file at the normalized path and returns it through the same URL
        /// serializer that GetFolderUrl uses.
        /// </summary>
        private string GetFileLink()
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            try {

                string localPath;
                if (!GetString("localPath", out localPath))
                    return ResponseSerializer.FromResult(SfResult.Common_ArgError);// Common ARG Error;

                localPath = LongPathName(localPath);
                string url;
                var res = _syncEngineService.GetFileLink(localPath, out url, true);
                return res == SfResult.Common_Success
                    ? ResponseSerializer.FromUrl(SfResult.Common_Success, url)
                    : ResponseSerializer.FromResult(res);
            } finally {
                trace.Exit();
            }
        }

        /// <summary>
        /// Returns the user name the engine reports for the file's lock. The name is included only
        /// when the engine returns success.
        /// </summary>
        private string GetFileLockOwnerUserName()
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            try {

                string localPath;
                if (!GetString("localPath", out localPath))
                    return ResponseSerializer.FromResult(SfResult.Common_ArgError);// Common ARG Error;

                localPath = LongPathName(localPath);
                string userName;
                var res = _syncEngineService.GetFileLockOwnerUserName(localPath, out userName, true);
                return res == SfResult.Common_Success
                    ? ResponseSerializer.FromUserName(SfResult.Common_Success, userName)
                    : ResponseSerializer.FromResult(res);
            } finally {
                trace.Exit();
            }
        }
        
        /// <summary>
        /// Serializes the engine's result code directly with no payload, so success and failure
        /// differ only in the code.
        /// </summary>
        private string CheckOutFile()
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            string localPath;
            if (!GetString("localPath", out localPath))
                return ResponseSerializer.FromResult(SfResult.Common_ArgError);// Common ARG Error;

            localPath = LongPathName(localPath);
            var r = ResponseSerializer.FromResult(_syncEngineService.CheckOutFile(localPath, true));


            trace.Exit();
            return r;
        }

        /// <summary>
        /// Mirrors CheckOutFile for check-in, with the same argument handling and the same
        /// code-only response.
        /// </summary>
        private string CheckInFile()
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            string localPath;
            if (!GetString("localPath", out localPath))
                return ResponseSerializer.FromResult(SfResult.Common_ArgError);// Common ARG Error;

            localPath = LongPathName(localPath);
            var r = ResponseSerializer.FromResult(_syncEngineService.CheckInFile(localPath, true));


            trace.Exit();
            return r;
        }

        /// <summary>
        /// Same shape as GetFileLink, but asks the engine for a folder URL instead.
        /// </summary>
        private string GetFolderUrl()
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            try {
                string localPath;
                if (!GetString("localPath", out localPath))
                    return ResponseSerializer.FromResult(SfResult.Common_ArgError);// Common ARG Error;

                localPath = LongPathName(localPath);
                string url;
                var res = _syncEngineService.GetFolderUrl(localPath, out url, true);
                return res == SfResult.Common_Success
                    ? ResponseSerializer.FromUrl(SfResult.Common_Success, url)
                    : ResponseSerializer.FromResult(res);
            } finally {
                trace.Exit();
            }
        }

        /// <summary>
        /// Takes no request keys. It passes true to SessionLogoff and returns only the resulting
        /// code.
        /// </summary>
        private string PrepareForLogoff() {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            var r = ResponseSerializer.FromResult(_syncEngineService.SessionLogoff(true));
            trace.Exit();
            return r;
        }

        /// <summary>
        /// Only the engine's code is returned, with no payload on success.
        /// </summary>
        private string MoveToMeldaRix() {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            try {
                string localPath;
                if (!GetString("localPath", out localPath))
                    return ResponseSerializer.FromResult(SfResult.Common_ArgError);// Common ARG Error;
                // The path goes to the engine without LongPathName, so a short-form path reaches
                // MoveToMeldaRix unexpanded, unlike every other path command.
                return ResponseSerializer.FromResult(_syncEngineService.MoveToMeldaRix(localPath));
            } finally {
                trace.Exit();
            }
        }

        /// <summary>
        /// Combines two engine lookups for one path: the sync item first, then its
        /// check-in/check-out state. A failure in either step returns that step's code alone, so a
        /// response never carries an item without its state.
        /// </summary>
        private string GetInfoForPath()
        {
            var trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            try
            {
                string localPath;
                if (!GetString("localPath", out localPath))
                    return ResponseSerializer.FromResult(SfResult.Common_ArgError);// Common ARG Error;

                localPath = LongPathName(localPath);

                SyncItem item;
                var res = _syncEngineService.GetSyncItemForPath(localPath, out item, true);
                if (res != SfResult.Common_Success) {
                    return ResponseSerializer.FromResult(res);
                }

                SFCheckedOutState state;
                // The normalized path is passed again here, not anything taken from item.
                res = _syncEngineService.GetCicoState(localPath, out state, true);
                if (res != SfResult.Common_Success) {
                    return ResponseSerializer.FromResult(res);
                }
                // The separately fetched state replaces item.CicoState before serialization. The
                // response therefore carries the value from GetCicoState, not whatever
                // GetSyncItemForPath set.
                item.CicoState = state;

                return ResponseSerializer.FromItemInfo(SfResult.Common_Success, item);

            }
            finally
            {
                trace.Exit();
            }
        }

        /// <summary>
        /// Answers from the user settings alone, without the engine and without tracing. Success
        /// means configured and Sync_NotConfigured means not, so the code itself is the whole
        /// answer.
        /// </summary>
        private string IsSyncConfigured()
        {
            var result = Settings.User.IsConfigured  ? SfResult.Common_Success : SfResult.Sync_NotConfigured;
            return ResponseSerializer.FromResult(result);
        }
    }
}
