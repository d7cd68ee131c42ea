using System;
using System.Runtime.InteropServices;

namespace JalvaRa.Interop.Windows
{
    public static class Kernel32
    {
        /// <summary>
        /// RtlSecureZeroMemory is inline in the Windows headers; kernel32 exports the same work as
        /// RtlZeroMemory.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlZeroMemory")]
        public static extern void RtlSecureZeroMemory(IntPtr dest, uint size);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LocalFree(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CloseHandle(IntPtr hObject);
    }
}
