/*
 * Turns notifications and results into JSON text with one StringBuilder and a JsonWriter that
 * writes into it. Each public FromNotification overload opens an object and writes its own fields.
 * It then hands off to the private overload, which adds the common fields, closes the object,
 * takes the text and clears both builder and writer for the next call. FromNotificationType and
 * FromResult return the builder's text without clearing it.
 */
using System;
using System.Text;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interprocess;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Interprocess.Interfaces;
using LitJson;
using JalvaRa.SyncEngine;

// ReSharper disable InconsistentNaming

namespace Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interprocess
{
    /// <summary>
    ///     This class is responsible for stringifying any well-known types of interprocess events that the Sync Engine will
    ///     use into a json format.
    /// </summary>
    public class InterprocessNotificationSerializer
    {
        /// <summary>
        /// Holds the JSON written so far; since every method writes into it, calls must not run at
        /// the same time.
        /// </summary>
        private readonly StringBuilder _stringBuilder;
        private readonly JsonWriter _jsonWriter;

        public InterprocessNotificationSerializer(StringBuilder stringBuilder, JsonWriter jsonWriter)
        {
            _stringBuilder = stringBuilder;
            _jsonWriter = jsonWriter;
        }

        public string FromNotification(InterprocessJobStateNotification interprocessJobStateNotification)
        {
            // fileOrJobState
            _jsonWriter.WriteObjectStart();

            _jsonWriter.WritePropertyName("fileOrJobState");
            _jsonWriter.Write(interprocessJobStateNotification.State);

            // result
            _jsonWriter.WritePropertyName("result");
            _jsonWriter.Write((int)interprocessJobStateNotification.Result);

            // debug
            _jsonWriter.WritePropertyName("debug");
            // A null debug string is written as the JSON string "null", not as a JSON null.
            _jsonWriter.Write(interprocessJobStateNotification.DebugString ?? "null");

            // The cast picks the private overload, which adds the shared fields and closes the
            // object opened above.
            return FromNotification((InterprocessNotification)interprocessJobStateNotification);
        }

        public string FromNotification(InterprocessProgressNotification interprocessProgressNotification)
        {
            _jsonWriter.WriteObjectStart();
            // countsDone
            _jsonWriter.WritePropertyName("countsDone");
            _jsonWriter.Write((long)interprocessProgressNotification.BytesDone);

            // countsTotal
            _jsonWriter.WritePropertyName("countsTotal");
            _jsonWriter.Write((long)interprocessProgressNotification.BytesTotal);

            return FromNotification((InterprocessNotification)interprocessProgressNotification);
        }

        /// <summary>
        /// Expects an object already open in the writer, since it writes a property and then closes
        /// an object without opening one.
        /// </summary>
        public string FromNotificationType(Type type)
        {
            _jsonWriter.WritePropertyName("notifClass");
            _jsonWriter.Write(type.Name);

            // close the parent object
            _jsonWriter.WriteObjectEnd();
            return _stringBuilder.ToString();
        }

        public string FromResult(SfResult result)
        {
            _jsonWriter.WriteObjectStart();

            // response
            _jsonWriter.WritePropertyName("response");
            _jsonWriter.WriteObjectStart();

            // SfResult
            _jsonWriter.WritePropertyName("SfResult");
            // The result goes out twice: its numeric value as SfResult and its enum member name as
            // SfResult_txt.
            _jsonWriter.Write((long)result);

            // SfResult_txt
            _jsonWriter.WritePropertyName("SfResult_txt");
            _jsonWriter.Write(result.ToString());

            // close the response object
            _jsonWriter.WriteObjectEnd();

            return _stringBuilder.ToString();
        }

        private string FromNotification(InterprocessNotification notification)
        {
            _jsonWriter.WritePropertyName("notifClass");
            _jsonWriter.Write(notification.GetType().Name);

            _jsonWriter.WritePropertyName("jobId");
            // The null fallbacks keep every field a string: a missing job id becomes "0" and a
            // missing path becomes "null".
            _jsonWriter.Write(notification.JobId ?? "0");

            _jsonWriter.WritePropertyName("file");
            _jsonWriter.Write(notification.Path ?? "null");

            // close the parent object
            _jsonWriter.WriteObjectEnd();
            var json = _stringBuilder.ToString();
            // Emptying the builder and resetting the writer lets the next notification start a
            // fresh document instead of being appended to this one.
            _stringBuilder.Length = 0;
            _jsonWriter.Reset();
            return json;
        }
    }
}
