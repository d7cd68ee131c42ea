/*
 * Builds the JSON reply strings for sync commands with LitJson's JsonWriter writing into a
 * StringBuilder. Each public From* method opens an outer object, has AppendCommandResponse write a
 * "response" object holding the SfResult, adds at most one payload property, closes the object and
 * returns the buffer text. The three list methods instead write a top-level array, and each file
 * in it becomes an object with the same five keys. The payload writers fill several fields with
 * fixed values rather than data from their inputs. SFFolder is a small data holder with a copy
 * constructor.
 */
using JalvaRa;
using JalvaRa.Diagnostics;
using JalvaRa.SyncEngine;
using SyncCommon.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization.Json;
using Obrotro.MeldaRix.GarsaVan.Overlays;
using LitJson;
using Obrotro.MeldaRix.GarsaVan.IPC;
using Obrotro.MeldaRix.Api.Authentication;

namespace Obrotro.MeldaRix.GarsaVan
{
    class ResponseSerializer
    {
        /// <summary>
        /// The private constructor blocks instances, so the class is used only through its static
        /// methods.
        /// </summary>
        private ResponseSerializer()
        {
        }

        /// <summary>
        /// The output is only the result wrapper; for a result whose integer value is 3 and whose
        /// text is "E", it returns {"response":{"SfResult":3,"SfResult_txt":"E"}}.
        /// </summary>
        public static string FromResult(SfResult result)
        {
            StringBuilder sb = new StringBuilder();
            // The writer appends into sb, so sb is read only after WriteObjectEnd has closed the
            // outer object; reading it earlier would give unbalanced JSON.
            JsonWriter json = new JsonWriter(sb);
            json.WriteObjectStart();
            json.WritePropertyName("response");
            AppendCommandResponse(json, result);
            json.WriteObjectEnd();
            return sb.ToString();        
        }

        /// <summary>
        /// Writes the result twice, as its integer value and as its ToString text, inside a nested
        /// object that every From* reply shares.
        /// </summary>
        private static void AppendCommandResponse(JsonWriter json, SfResult result)
        {
            json.WriteObjectStart();
            json.WritePropertyName("SfResult");
            json.Write((Int32)result);
            json.WritePropertyName("SfResult_txt");
            json.Write(result.ToString());
            json.WriteObjectEnd();
        }

        /// <summary>
        /// The job is read field by field in AppendSyncJob, so a null job fails there after part of
        /// the text has already been written into the local buffer.
        /// </summary>
        public static string FromSyncJob(SfResult result, SyncJob job)
        {
            StringBuilder sb = new StringBuilder();
            JsonWriter json = new JsonWriter(sb);
            json.WriteObjectStart();
            json.WritePropertyName("response");
            AppendCommandResponse(json, result);
            json.WritePropertyName("SyncJob");
            AppendSyncJob(json, job);
            json.WriteObjectEnd();
            return sb.ToString();
        }

        /// <summary>
        /// Id and Name are always written as empty strings; nothing from the job reaches this
        /// object.
        /// </summary>
        private static void AppendSyncApp(JsonWriter json)
        {
            json.WriteObjectStart();
            json.WritePropertyName("Id");
            json.Write(string.Empty);
            json.WritePropertyName("Name");
            json.Write(string.Empty);
            json.WriteObjectEnd();
        }

        /// <summary>
        /// Account, User and DeviceId are written empty, PersistJob is always true and AuthType is
        /// always NONE; only Id, FolderId, FolderType, LocalFolderPath, State and ExcludedFolderIds
        /// come from the job.
        /// </summary>
        private static void AppendSyncJob(JsonWriter json, SyncJob job)
        {
            json.WriteObjectStart();
            json.WritePropertyName("Id");
            json.Write(job.Id);
            json.WritePropertyName("FolderId");
            json.Write(job.FolderId);
            json.WritePropertyName("Account");
            json.Write(string.Empty);
            json.WritePropertyName("FolderType");
            json.Write((Int32)job.RootFolderType);
            json.WritePropertyName("User");
            json.Write(string.Empty);
            json.WritePropertyName("LocalFolderPath");
            json.Write(job.LocalFolderPath);
            json.WritePropertyName("SyncApp");
            AppendSyncApp(json);
            // The job's state is reduced to two cases: StopSyncing true gives Paused and false
            // gives Active.
            GarsaVanJobState state = (job.StopSyncing) ? GarsaVanJobState.Paused : GarsaVanJobState.Active;
            json.WritePropertyName("State");
            json.Write((Int32)state);
            json.WritePropertyName("PersistJob");
            json.Write(true);
            json.WritePropertyName("AuthType");
            json.Write((Int32)AuthType.NONE);
            json.WritePropertyName("DeviceId");
            json.Write(string.Empty);
            json.WritePropertyName("ExcludedFolderIds");
            // Ids are joined with commas, so ["a","b"] becomes "a,b"; a null list and an empty
            // list both give "", and the reader cannot tell them apart.
            json.Write(job.ExcludedFolderIds != null ? string.Join(",", job.ExcludedFolderIds) : "");
            json.WriteObjectEnd();
        }

        public static string FromItemInfo(SfResult result, SyncItem syncItem)
        {
            StringBuilder sb = new StringBuilder();
            JsonWriter json = new JsonWriter(sb);
            json.WriteObjectStart();
            json.WritePropertyName("response");
            AppendCommandResponse(json, result);
            json.WritePropertyName("SyncItem");
            AppendItemInfo(json, syncItem);
            json.WriteObjectEnd();
            return sb.ToString();
        }

        /// <summary>
        /// These keys are camelCase, unlike the PascalCase keys of the job object, and the two
        /// enums are sent as their integer values.
        /// </summary>
        private static void AppendItemInfo(JsonWriter json, SyncItem syncItem)
        {
            json.WriteObjectStart();
            json.WritePropertyName("paused");
            json.Write(syncItem.Paused);
            json.WritePropertyName("folderSupportsVersions");
            json.Write(syncItem.SupportVersion);
            json.WritePropertyName("fileState");
            json.Write((Int32)syncItem.FileState);
            json.WritePropertyName("cicoState");
            json.Write((Int32)syncItem.CicoState);
            json.WriteObjectEnd();
        }

        /// <summary>
        /// Same wrapper as FromResult plus a top-level "fileState" integer beside "response".
        /// </summary>
        public static string FromFileState(SfResult result, SfFileState state)
        {
            StringBuilder sb = new StringBuilder();
            JsonWriter json = new JsonWriter(sb);
            json.WriteObjectStart();
            json.WritePropertyName("response");
            AppendCommandResponse(json, result);
            json.WritePropertyName("fileState");
            json.Write((Int32)state);
            json.WriteObjectEnd();
            return sb.ToString(); 
        }

        /// <summary>
        /// Like FromFileState, but the extra top-level property is "cicoState".
        /// </summary>
        public static string FromCicoState(SfResult result, SFCheckedOutState cicoState)
        {
            StringBuilder sb = new StringBuilder();
            JsonWriter json = new JsonWriter(sb);
            json.WriteObjectStart();
            json.WritePropertyName("response");
            AppendCommandResponse(json, result);
            json.WritePropertyName("cicoState");
            json.Write((Int32)cicoState);
            json.WriteObjectEnd();
            return sb.ToString();  
        }

        public static string FromFolderSupportsVersions(SfResult result, bool folderSupportsVersioning)
        {
            StringBuilder sb = new StringBuilder();
            JsonWriter json = new JsonWriter(sb);
            json.WriteObjectStart();
            json.WritePropertyName("response");
            AppendCommandResponse(json, result);
            json.WritePropertyName("folderSupportsVersions");
            json.Write(folderSupportsVersioning);
            json.WriteObjectEnd();
            return sb.ToString();  
        }

        /// <summary>
        /// The job state goes out as an integer under "jobState", the same encoding AppendSyncJob
        /// uses for its "State" key.
        /// </summary>
        public static string FromJobState(SfResult result, GarsaVanJobState state)
        {
            StringBuilder sb = new StringBuilder();
            JsonWriter json = new JsonWriter(sb);
            json.WriteObjectStart();
            json.WritePropertyName("response");
            AppendCommandResponse(json, result);
            json.WritePropertyName("jobState");
            json.Write((Int32)state);
            json.WriteObjectEnd();
            return sb.ToString();         
        }

        internal static string FromUserName(SfResult result, string userName)
        {
            StringBuilder sb = new StringBuilder();
            JsonWriter json = new JsonWriter(sb);
            json.WriteObjectStart();
            json.WritePropertyName("response");
            AppendCommandResponse(json, result);
            json.WritePropertyName("userName");
            json.Write(userName);
            json.WriteObjectEnd();
            return sb.ToString();
        }

        internal static string FromUrl(SfResult result, string url)
        {
            StringBuilder sb = new StringBuilder();
            JsonWriter json = new JsonWriter(sb);
            json.WriteObjectStart();
            json.WritePropertyName("response");
            AppendCommandResponse(json, result);
            json.WritePropertyName("url");
            json.Write(url);
            json.WriteObjectEnd();
            return sb.ToString();
        }

        /// <summary>
        /// The action is always Synced and the error code is always ERR_SUCCESS; actionDateTicks is
        /// the UTC sync time in .NET ticks (100 ns units counted from 0001-01-01).
        /// </summary>
        private static void AppendRecentlySyncedFile(JsonWriter json, JalvaRa.SyncEngine.Dashboard.SyncedFile file)
        {
            json.WriteObjectStart();
            json.WritePropertyName("filePath");
            json.Write(file.LocalPath);
            json.WritePropertyName("fileAction");
            json.Write((Int32)SFFileActivityAction.Synced);
            json.WritePropertyName("actionDateTicks");
            json.Write(file.SyncedAtUtc.Ticks);
            json.WritePropertyName("errorCode");
            json.Write((Int32)SfErrorCode.ERR_SUCCESS);
            json.WritePropertyName("ID");
            json.Write(string.Empty);
            json.WriteObjectEnd();
        }

        /// <summary>
        /// The files are enumerated once, in order; an empty sequence yields "[]", and there is no
        /// "response" wrapper.
        /// </summary>
        internal static string FromRecentlySyncedFiles(IEnumerable<JalvaRa.SyncEngine.Dashboard.SyncedFile> files)
        {
            StringBuilder sb = new StringBuilder();
            JsonWriter json = new JsonWriter(sb);
            json.WriteArrayStart();
            foreach(JalvaRa.SyncEngine.Dashboard.SyncedFile file in files)
            {
                AppendRecentlySyncedFile(json, file);
            }
            json.WriteArrayEnd();
            return sb.ToString();
        }

        /// <summary>
        /// Only the path and the error code come from the file; the action is written as Synced and
        /// actionDateTicks as 0.
        /// </summary>
        private static void AppendRecentlyFailedFile(JsonWriter json, JalvaRa.SyncEngine.Dashboard.ErroredFile file)
        {
            json.WriteObjectStart();
            json.WritePropertyName("filePath");
            json.Write(file.LocalPath);
            json.WritePropertyName("fileAction");
            json.Write((Int32)SFFileActivityAction.Synced);
            json.WritePropertyName("actionDateTicks");
            json.Write(0);
            json.WritePropertyName("errorCode");
            json.Write((Int32)file.ErrorCode);
            json.WritePropertyName("ID");
            json.Write(string.Empty);
            json.WriteObjectEnd();
        }

        internal static string FromRecentlyFailedFiles(IEnumerable<JalvaRa.SyncEngine.Dashboard.ErroredFile> files)
        {
            StringBuilder sb = new StringBuilder();
            JsonWriter json = new JsonWriter(sb);
            json.WriteArrayStart();
            foreach (JalvaRa.SyncEngine.Dashboard.ErroredFile file in files)
            {
                AppendRecentlyFailedFile(json, file);
            }
            json.WriteArrayEnd();
            return sb.ToString();
        }

        /// <summary>
        /// Only the path comes from the file; the action is Synced, the ticks are 0 and the error
        /// code is ERR_SUCCESS.
        /// </summary>
        private static void AppendCheckedOutFile(JsonWriter json, JalvaRa.SyncEngine.Dashboard.CheckedOutFile file)
        {
            json.WriteObjectStart();
            json.WritePropertyName("filePath");
            json.Write(file.LocalPath);
            json.WritePropertyName("fileAction");
            json.Write((Int32)SFFileActivityAction.Synced);
            json.WritePropertyName("actionDateTicks");
            json.Write(0);
            json.WritePropertyName("errorCode");
            json.Write((Int32)SfErrorCode.ERR_SUCCESS);
            json.WritePropertyName("ID");
            json.Write(string.Empty);
            json.WriteObjectEnd();
        }

        internal static string FromCheckedOutFiles(IEnumerable<JalvaRa.SyncEngine.Dashboard.CheckedOutFile> files)
        {
            StringBuilder sb = new StringBuilder();
            JsonWriter json = new JsonWriter(sb);
            json.WriteArrayStart();
            foreach (JalvaRa.SyncEngine.Dashboard.CheckedOutFile file in files)
            {
                AppendCheckedOutFile(json, file);
            }
            json.WriteArrayEnd();
            return sb.ToString();
        }
    }

    public class SFFolder
    {
        public SFFolder() { }
        /// <summary>
        /// The strings go through SFSUtils.SafeStringCopy while ByteSize is copied as a value; a
        /// null sfFolder throws on the first access.
        /// </summary>
        public SFFolder(SFFolder sfFolder)
        {
            ID = Utils.SFSUtils.SafeStringCopy(sfFolder.ID);
            Name = Utils.SFSUtils.SafeStringCopy(sfFolder.Name);
            ByteSize = sfFolder.ByteSize;
        }
        public string ID { get; set; }
        public string Name { get; set; }
        public long ByteSize { get; set; }
    }
}
