/*
 * Declares P/Invoke entry points into libSfIpc.dll for a handle-based IPC channel. SfIpcCreate
 * yields an int handle, which the bind, listen, accept, connect, send, receive and destroy calls
 * take, and each native call reports an SfResult. Send and receive are reached only through
 * managed overloads. The send overload supplies the array length. The receive overloads copy the
 * natively allocated buffer into managed memory and hand it back through SfIpcReleaseMemory, so
 * callers never hold a native pointer.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using JalvaRa.SyncEngine;
using JalvaRa.Utils;

namespace Obrotro.MeldaRix.GarsaVan.Interop
{
    class LibSfIpc
    {
        [DllImport("libSfIpc.dll")]
        internal static extern SfResult SfIpcInitialize();

        [DllImport("libSfIpc.dll")]
        internal static extern SfResult SfIpcUninitialize();

        [DllImport("libSfIpc.dll")]
        internal static extern SfResult SfIpcCreate(out int handle);

        [DllImport("libSfIpc.dll")]
        internal static extern SfResult SfIpcBind(int handle, byte[] ipc_name);

        [DllImport("libSfIpc.dll")]
        internal static extern SfResult SfIpcBind2(int handle, byte[] ipc_name, byte ipc_name_decoration);

        [DllImport("libSfIpc.dll")]
        internal static extern SfResult SfIpcBind3(int handle, byte[] ipc_name, byte ipc_name_decoration, byte[] sd_sddl);

        [DllImport("libSfIpc.dll")]
        internal static extern SfResult SfIpcListen(int handle);

        [DllImport("libSfIpc.dll")]
        internal static extern SfResult SfIpcAccept(int server_handle, out int client_handle);

        [DllImport("libSfIpc.dll")]
        internal static extern SfResult SfIpcConnect(int handle, byte[] ipc_name);

        [DllImport("libSfIpc.dll")]
        private static extern SfResult SfIpcSend(int handle, byte[] buffer, int length);

        [DllImport("libSfIpc.dll")]
        private static extern SfResult SfIpcReceive(int handle, out IntPtr buffer, out int length);

        [DllImport("libSfIpc.dll")]
        internal static extern SfResult SfIpcReleaseMemory(IntPtr buffer);

        internal static SfResult SfIpcSend(int handle, byte[] buffer)
        {
            // The whole array is sent, with its length taken from Length; a null buffer throws
            // here before any native call.
            return SfIpcSend(handle, buffer, buffer.Length);
        }

        internal static SfResult SfIpcReceive(int handle, out byte[] buffer)
        {
            // Stays null whenever the native receive fails, so callers must check the returned
            // SfResult before using it.
            buffer = null;

            int length = 0;
            IntPtr data = IntPtr.Zero;
            SfResult ret = SfIpcReceive(handle, out data, out length);

            if (ret == SfResult.Success)
            {
                byte[] rcv = new byte[length];
                // The bytes are copied out before the native buffer is released, since the pointer
                // must not be read after SfIpcReleaseMemory.
                Marshal.Copy(data, rcv, 0, rcv.Length);
                buffer = rcv;
                SfIpcReleaseMemory(data);
            }
            return ret;
        }

        internal static SfResult SfIpcReceiveString(int handle, out String buffer)
        {
            // On failure the string is empty, not null as in the byte overload.
            buffer = String.Empty;

            int length = 0;
            IntPtr data = IntPtr.Zero;
            SfResult ret = SfIpcReceive(handle, out data, out length);

            if (ret == SfResult.Success)
            {
                byte[] rcv = new byte[length];
                Marshal.Copy(data, rcv, 0, rcv.Length);
                String sRcv = Encoding.UTF8.GetString(rcv);
                // Trailing NUL bytes are stripped after UTF-8 decoding; for example the four bytes
                // 'a', 'b', 'c', 0 become "abc", while NULs inside the text are kept.
                sRcv = sRcv.TrimEnd('\0');
                buffer = sRcv;
                SfIpcReleaseMemory(data);
            }
            return ret;
        }

        [DllImport("libSfIpc.dll")]
        internal static extern SfResult SfIpcDestroy(int handle);

        [DllImport("libSfIpc.dll")]
        internal static extern IntPtr SfIpcGetIdentityToken(int handle);
    }
}
