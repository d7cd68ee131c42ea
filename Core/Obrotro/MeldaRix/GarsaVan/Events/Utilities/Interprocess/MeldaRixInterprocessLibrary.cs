/*
 * Wraps the IPC calls of libSfIpc.dll. Sending passes a managed byte array with its length. The
 * receive helpers copy the buffer that the library allocated into managed memory and release it
 * through the library. Both helpers return the library's result code whether or not the call
 * succeeded.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using JalvaRa.SyncEngine;

namespace Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interprocess
{
    internal class MeldaRixInterprocessLibrary
    {
        [DllImport("libSfIpc.dll")]
        private static extern SfResult SfIpcSend(int handle, byte[] buffer, int length);

        [DllImport("libSfIpc.dll")]
        private static extern SfResult SfIpcReceive(int handle, out IntPtr buffer, out int length);

        [DllImport("libSfIpc.dll")]
        internal static extern SfResult SfIpcReleaseMemory(IntPtr buffer);

        [DllImport("libSfIpc.dll")]
        internal static extern SfResult SfIpcDestroy(int handle);

        /// <summary>
        /// The length comes from the array itself, so the whole array is sent; a null array throws
        /// before the native call.
        /// </summary>
        internal static SfResult SfIpcSend(int handle, byte[] buffer)
        {
            return SfIpcSend(handle, buffer, buffer.Length);
        }

        internal static SfResult SfIpcReceive(int handle, out byte[] buffer)
        {
            buffer = null;
            
            var length = 0;
            var lib_buffer = IntPtr.Zero;

            var result = SfIpcReceive(handle, out lib_buffer, out length);
            // There is a native buffer to copy and then release only on success; otherwise the out
            // array stays null.
            if (result == SfResult.OfflineIpcSuccess)
            {
                var managed_buffer = new byte[length];
                Marshal.Copy(lib_buffer, managed_buffer, 0, managed_buffer.Length);
                buffer = managed_buffer;
                SfIpcReleaseMemory(lib_buffer);
            }
            return result;
        }

        internal static SfResult SfIpcReceiveString(int handle, out string buffer)
        {
            buffer = string.Empty;
            
            var length = 0;
            var lib_buffer = IntPtr.Zero;

            var result = SfIpcReceive(handle, out lib_buffer, out length);
            if (result == SfResult.OfflineIpcSuccess)
            {
                var managed_buffer = new byte[length];
                Marshal.Copy(lib_buffer, managed_buffer, 0, managed_buffer.Length);
                var stringValue = Encoding.UTF8.GetString(managed_buffer);
                // Trailing NUL characters are stripped, so a buffer ending in zero bytes gives a
                // string without them; on failure the out string is empty.
                stringValue = stringValue.TrimEnd('\0');
                buffer = stringValue;
                SfIpcReleaseMemory(lib_buffer);
            }
            return result;
        }
    }
}
