using System;
using System.Runtime.InteropServices;

namespace JalvaRa.Interop.Windows
{
    /// <summary>
    /// shell32 calls: file operations through the shell (recycle bin), known folders, overlays.
    /// </summary>
    public static class Shell32
    {
        public const int ERROR_SUCCESS = 0;

        /// <summary>
        /// pFrom and pTo are IntPtr because each must hold a list of paths that ends in two null
        /// characters, which a string field would not carry.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public uint wFunc;
            public IntPtr pFrom;
            public IntPtr pTo;
            public ushort fFlags;
            [MarshalAs(UnmanagedType.Bool)]
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        public enum FileFuncFlags : uint
        {
            FO_DELETE = 0x3
        }

        [Flags]
        public enum FileOperationFlags : ushort
        {
            FOF_SILENT = 0x4,
            FOF_NOCONFIRMATION = 0x10,
            /// <summary>
            /// With FO_DELETE, this sends the items to the recycle bin instead of deleting them
            /// outright.
            /// </summary>
            FOF_ALLOWUNDO = 0x40,
            FOF_FILESONLY = 0x80,
            FOF_NOERRORUI = 0x400,
            FOF_WANTNUKEWARNING = 0x4000
        }

        public static class KnownFolders
        {
            public static readonly Guid Links = new Guid("bfb9d5e0-c6a9-404c-b2b2-ae6db6af4968");
        }

        /// <summary>
        /// Returns 0 (ERROR_SUCCESS) on success. The result is not a GetLastError code.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

        /// <summary>
        /// The path comes back in memory that the caller frees with Marshal.FreeCoTaskMem.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);

        /// <summary>
        /// Makes the shell load overlay handlers that were registered after it started.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern int SHLoadNonloadedIconOverlayIdentifiers();

        // SHChangeNotify events and flags.
        public const int SHCNE_RENAMEFOLDER = 0x00020000;
        public const int SHCNE_UPDATEITEM = 0x00002000;
        public const int SHCNE_DELETE = 0x00000004;
        /// <summary>
        /// The items are wide-character path strings, matching CharSet.Unicode.
        /// </summary>
        public const uint SHCNF_PATHW = 0x0005;
        public const uint SHCNF_FLUSHNOWAIT = 0x3000;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern void SHChangeNotify(int wEventId, uint uFlags, string dwItem1, string dwItem2);
    }
}
