/*
 * Serves one accepted IPC connection on its own thread. It sends a fixed greeting, checks the
 * client's reply, then loops: it receives request strings, hands each to
 * SFSUtils.execProtocolHandler, and sends back the JSON it returns as a null-terminated UTF-8
 * buffer. The loop ends on the first failed receive or send, and the result code decides whether
 * that is logged as a disconnect, a cancellation or an error. In every case the finally block
 * destroys the connection handle and removes this worker from its owning Listener's table.
 */
using System;
using System.Reflection;
using System.Text;
using Obrotro.MeldaRix.GarsaVan.Interop;
using Obrotro.MeldaRix.GarsaVan.Utils;
using JalvaRa.Diagnostics;
using JalvaRa.SyncEngine;

namespace Obrotro.MeldaRix.GarsaVan
{
    /// <summary>
    /// Holds one connection handle produced by the Listener's accept call; the Listener creates one
    /// instance per client and runs ThreadMain on a background thread.
    /// </summary>
    class ClientWorker
    {
        private int _connectionHandle;
        private Listener _owner;
        private SyncEngineService _syncEngineService;

        public ClientWorker(int connectionHandle, Listener owner, SyncEngineService syncEngineService)
        {
            _connectionHandle = connectionHandle;
            _owner = owner;
            _syncEngineService = syncEngineService;
        }

        public int ConnectionHandle
        {
            get { return _connectionHandle; }
        }

        public void ThreadMain()
        {

            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Spin);

            try
            {

                bool login = false;
                // A failed handshake returns at once, but the finally block still destroys the
                // handle and unregisters the worker.
                if (!ValidateHandShake(ref login))
                {
                    ft.Log("ValidateHandShake failed.");
                    return;
                }

                var pipehandle = LibSfIpc.SfIpcGetIdentityToken(_connectionHandle);
                ft.Log("NamedPipe handle = {0}", pipehandle);

                string request;
                SfResult receiveResult;
                // Each pass handles exactly one request and one reply. After the loop,
                // receiveResult holds the first non-success receive code, or NoError if a send
                // failure broke out.
                while ((receiveResult = LibSfIpc.SfIpcReceiveString(_connectionHandle, out request)) == SfResult.NoError)
                {
                    var responseJson = SFSUtils.execProtocolHandler(_syncEngineService, request);
                    // The reply gets a null character before encoding, so an empty JSON string
                    // still sends one byte and "{}" sends three.
                    var responseBytes = Encoding.UTF8.GetBytes(responseJson + '\0');
                    ft.Log("Sending {0} bytes", responseBytes.Length);

                    SfResult sentBytes = LibSfIpc.SfIpcSend(_connectionHandle, responseBytes);
                    if (SFSUtils.IsMono && SfResult.NoMemory == sentBytes)
                    {
                        // needed to extend on mono/OS X because IPC responses are limited to 16K and some
                        // responses coming back from backend, such as a client app id collection, can exceed that limit
                        ft.Error("IPC cannot send the response ({0} bytes exceeds max IPC size) - returning 'SfError_NoMemory' response to caller", responseBytes.Length);

                        // Replaces the oversized reply with a small error reply built from the
                        // result code, so the client still receives an answer to its request.
                        responseJson = ResponseSerializer.FromResult(SfResult.NoMemory);
                        var responseMemoryBytes = Encoding.UTF8.GetBytes(responseJson + '\0');
                        sentBytes = LibSfIpc.SfIpcSend(_connectionHandle, responseMemoryBytes);
                    }

                    // Any send failure, including a failed retry, ends the conversation;
                    // receiveResult is then still NoError, so none of the branches below log it.
                    if (sentBytes != SfResult.NoError)
                    {
                        ft.Error("Connection failed with client. err = {0}", sentBytes);
                        break;
                    }
                }

                if (receiveResult == SfResult.IpcDisconnected || receiveResult == SfResult.IpcBrokenPipe)
                {
                    ft.Log("Client connection disconnected");
                }
                else if (receiveResult == SfResult.IpcOssCancelled)
                {
                    ft.Log("IPC Listener has been cancelled");
                }
                else if (receiveResult != SfResult.NoError)
                {
                    ft.Error("Connection failed with client. err = {0}", receiveResult);
                }

            }
            catch (Exception e)
            {
                ft.Except(e);
            }
            finally
            {
                // Runs even when the handshake failed or an exception escaped, so the native
                // connection is released before the Listener forgets it.
                LibSfIpc.SfIpcDestroy(_connectionHandle);
                _owner.RemoveClientWorker(_connectionHandle);
            }
            ft.Exit();

        }


        /// <summary>
        /// Sends the null-terminated greeting, waits for one string reply and accepts only two
        /// exact ordinal matches: login becomes true for the first and false for the second. Any
        /// other reply, or a failed send or receive, yields false.
        /// </summary>
        bool ValidateHandShake(ref bool login)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Spin);

            UTF8Encoding encoder = new UTF8Encoding();
            byte[] sendBuffer = encoder.GetBytes("MELDARIX.COM\0");

            SfResult hr = LibSfIpc.SfIpcSend(_connectionHandle, sendBuffer);
            if (hr != SfResult.NoError)
            {
                ft.Error("Init packet send failed. {0}", hr);
                ft.Exit("Result = false");
                return false;
            }

            string recvStr = string.Empty;
            hr = LibSfIpc.SfIpcReceiveString(_connectionHandle, out recvStr);
            if (hr != SfResult.NoError)
            {
                ft.Error("Init Receive packet failed. {0}", hr);
                ft.Exit("Result = false");
                return false;
            }


            string strLogin = "OBROTRO.COM.LOGIN";
            string strLogout = "OBROTRO.COM";
            if (string.Equals(strLogin, recvStr, StringComparison.Ordinal))
            {
                login = true;
            }
            else if (string.Equals(strLogout, recvStr, StringComparison.Ordinal))
            {
                login = false;
            }
            else
            {
                ft.Error("Receive packet failed.");
                ft.Error("Expected string " + strLogout + ", length = " + strLogout.Length);
                ft.Error("Actual string   " + recvStr + ", length = " + recvStr.Length);
                ft.Exit("Result = false");
                return false;
            }

            ft.Exit("Result = true");
            return true;
        }
    }
}
