/*
 * Wraps one IPC connection handle to an external notification listener. The owner calls
 * ValidateHandShake first: it sends a greeting, requires a fixed reply, reads a JSON command that
 * must be RegisterListener with an appId, and answers with a serialized result. After that,
 * SendNotification writes each notification's payload over the same handle, and UINotifier drops
 * the handler when a send fails. Dispose, or the finalizer, destroys the native handle once.
 */
namespace Obrotro.MeldaRix.GarsaVan
{
    using Obrotro.MeldaRix.GarsaVan.Interop;
    using JalvaRa.Diagnostics;
    using System;
    using System.Text;
    using LitJson;
    using System.Linq;
    using JalvaRa.SyncEngine;

    public class NotificationHandler : IDisposable
    {
        public int ConnectionHandle { get { return _connectionHandle; } }
        public string AppID { get; private set; }

        /// <summary>
        /// Passed to every LibSfIpc call; it is never changed after construction.
        /// </summary>
        int _connectionHandle;

        /// <summary>
        /// Set after the first destroy attempt, so SfIpcDestroy runs at most once even if both
        /// Dispose and the finalizer reach Dispose(bool).
        /// </summary>
        bool _disposed;

        public NotificationHandler(int connectionHandle)
        {
            _connectionHandle = connectionHandle;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing flag is not examined, so the explicit path and the finalizer path both
        /// destroy the handle. A failed destroy is only logged, and _disposed is still set, so the
        /// destroy is not tried again.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod(), FunctionTraceLevel.Memory_Management);

            if (!_disposed)
            {
                SfResult result = LibSfIpc.SfIpcDestroy(_connectionHandle);
                if (result != SfResult.Success)
                {
                    trace.Error("Failed to Destroy listener libSfIpc.dll. Result = {0}", result);
                }

                _disposed = true;
            }

            trace.Exit();
        }

        ~NotificationHandler()
        {
            Dispose(false);
        }

        /// <summary>
        /// Returns false and leaves value as an empty string when reading the key or casting its
        /// value throws, for example when the key is absent.
        /// </summary>
        private bool GetString(JsonData jsonObject, string key, out string value)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod(), FunctionTraceLevel.Memory_Management);
            value = string.Empty;
            try
            {
                value = (string)jsonObject[key];
            }
            catch (Exception ex)
            {
                trace.Error("Exception for reading value.");
                trace.Except(ex);
                return false;
            }
            trace.Exit();
            return true;
        }

        /// <summary>
        /// Same pattern as GetString, except that value stays 0 on failure.
        /// </summary>
        private bool GetInt32(JsonData jsonObject, string key, out int value)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod(), FunctionTraceLevel.Memory_Management);
            value = 0;
            try
            {
                value = (int)jsonObject[key];
            }
            catch (Exception ex)
            {
                trace.Error("Exception for reading value.");
                trace.Except(ex);
                trace.Exit();
                return false;
            }
            trace.Exit();
            return true;
        }

        /// <summary>
        /// The steps must come in this order: send the greeting, receive the reply, receive the
        /// command, then send the response. If any send, receive or parse step fails before the
        /// response, the method returns false without answering the client.
        /// </summary>
        public bool ValidateHandShake()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            UTF8Encoding encoder = new UTF8Encoding();
            // The greeting is NUL-terminated like every other payload sent on this connection.
            byte[] sendBuffer = encoder.GetBytes("NOTIFICATION@MELDARIX.COM\0");
            SfResult result = LibSfIpc.SfIpcSend(this._connectionHandle, sendBuffer);
            if (result != SfResult.Success)
            {
                trace.Error("Init packet send failed. {0}", result);
                return false;
            }

            string receivedString = string.Empty;
            result = LibSfIpc.SfIpcReceiveString(_connectionHandle, out receivedString);
            if (result != SfResult.Success)
            {
                trace.Error("Init Receive packet failed. {0}", result);
                return false;
            }

            // Expected listener 
            string expected = "LISTENER@OBROTRO.COM";
            // The comparison is ordinal, so a reply that differs in case or has extra characters
            // fails the handshake.
            if (!string.Equals(expected, receivedString, StringComparison.Ordinal))
            {
                trace.Error("Receive packet failed.");
                trace.Error("Expected string " + expected + ", length = " + expected.Length.ToString());
                trace.Error("Actual string   " + receivedString + ", length = " + receivedString.Length.ToString());
                return false;
            }

            string jsonCommand = string.Empty;
            // The third message is the JSON command. For example,
            // {"command":"RegisterListener","appId":"x"} sets AppID to "x".
            result = LibSfIpc.SfIpcReceiveString(_connectionHandle, out jsonCommand);
            if (result != SfResult.Success)
            {
                trace.Error("Connection failed with client. err = {0}", result);
                return false;
            }

            // make json
            JsonData jsonObject = null;

            // If the JSON cannot be parsed, the method returns false and sends no response.
            try
            {
                jsonObject = JsonMapper.ToObject(jsonCommand);
            }
            catch(JsonException e)
            {
                trace.Error("Failed to parse JSON command.");
                trace.Except(e);
                return false;
            }

            string commandName;
            if (GetString(jsonObject, "command", out commandName))
            {
                if (commandName == "RegisterListener")
                {
                    string appID;
                    // A RegisterListener command without a readable appId returns false at once,
                    // and no response is sent.
                    if (!GetString(jsonObject, "appId", out appID))
                    {
                        trace.Error("Not a proper JSON command.");
                        return false;
                    }
                    AppID = appID;
                    result = SfResult.Success;
                }
                else
                {
                    trace.Error("Wrong command sent.  Command = {0}", commandName);
                    // An unknown command still gets a response: HandShakeFail is sent below, and
                    // the method then returns false.
                    result = SfResult.HandShakeFail;
                }
            }
            else
            {
                trace.Error("Not a proper JSON command.");
                result = SfResult.HandShakeFail;
            }

            // send response
            string response = ResponseSerializer.FromResult(result);
            byte[] payload = encoder.GetBytes(response + "\0");
            SfResult sendStatus = LibSfIpc.SfIpcSend(this._connectionHandle, payload);
            if (sendStatus != SfResult.Success)
            {
                trace.Error("Response send failed. {0}", sendStatus);
                return false;
            }

            trace.Exit();
            // True only when the command was accepted and the response was sent.
            return (result == SfResult.Success);
        }

        /// <summary>
        /// Returns the raw IPC result. UINotifier.PostIpc removes this handler from its set on any
        /// result other than Success.
        /// </summary>
        public SfResult SendNotification(Notification notification)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod(), FunctionTraceLevel.Memory_Management);
            SfResult result = SfResult.Success;
            byte[] payload = notification.ToPayload();
            result = LibSfIpc.SfIpcSend(_connectionHandle, payload);
            if (result != SfResult.Success)
            {
                trace.Error("Failed to send notification.");
            }

            trace.Exit();

            return result;
        }

    }
}
