using System;
using System.Runtime.InteropServices;

namespace JalvaRa.Interop.Windows
{
    public static class FileSystem
    {
        [Flags]
        public enum EMoveFileFlags : uint
        {
            MOVEFILE_REPLACE_EXISTING = 0x1,
            MOVEFILE_COPY_ALLOWED = 0x2,
            MOVEFILE_WRITE_THROUGH = 0x8
        }

        /// <summary>
        /// On false, Marshal.GetLastWin32Error gives the reason. An existing target is replaced
        /// only with MOVEFILE_REPLACE_EXISTING.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, EMoveFileFlags dwFlags);
    }
}
