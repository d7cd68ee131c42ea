using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace SyncCommon.FileSystem.Windows
{
    /// <summary>
    /// Reads the target of a junction or a symbolic link. Exists is false for a path that is no
    /// reparse point or whose target cannot be read.
    /// </summary>
    public class ReparsePoint
    {
        private const uint FSCTL_GET_REPARSE_POINT = 0x000900A8;
        private const uint IO_REPARSE_TAG_MOUNT_POINT = 0xA0000003;
        private const uint IO_REPARSE_TAG_SYMLINK = 0xA000000C;
        private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
        private const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
        private const int MaximumReparseDataBufferSize = 16 * 1024;
        private const string NonInterpretedPrefix = @"\??\";

        public bool Exists { get; }
        public string Target { get; }

        public ReparsePoint(string path)
        {
            // && binds tighter than ||, so GetAttributes runs only for a path that exists; for a
            // missing path it would throw.
            if (!Directory.Exists(path) && !File.Exists(path)
                || (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0)
            {
                return;
            }

            Target = ReadTarget(path);
            Exists = Target != null;
        }

        private static string ReadTarget(string path)
        {
            // Access 0 is enough to query reparse data. Backup semantics lets a directory be
            // opened, and open-reparse-point opens the link itself rather than its target.
            using (var handle = CreateFile(path, 0, FileShare.ReadWrite | FileShare.Delete, IntPtr.Zero, FileMode.Open,
                FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero))
            {
                if (handle.IsInvalid)
                {
                    return null;
                }

                // 16 KiB is the largest reparse data a file can carry, so one call reads all of
                // it.
                var buffer = new byte[MaximumReparseDataBufferSize];
                int returned;
                if (!DeviceIoControl(handle, FSCTL_GET_REPARSE_POINT, IntPtr.Zero, 0, buffer, buffer.Length, out returned, IntPtr.Zero))
                {
                    return null;
                }

                // REPARSE_DATA_BUFFER: tag, data length, reserved, then the name offsets and
                // lengths; a symbolic link has a flags field before its path buffer.
                var tag = BitConverter.ToUInt32(buffer, 0);
                int pathBuffer;
                // After the 8-byte header come four 2-byte name fields, so a junction's path
                // buffer starts at 8 + 8 = 16. A symbolic link's 4-byte flags push it to 20.
                if (tag == IO_REPARSE_TAG_MOUNT_POINT)
                    pathBuffer = 16;
                else if (tag == IO_REPARSE_TAG_SYMLINK)
                    pathBuffer = 20;
                else
                    return null;

                var substituteOffset = BitConverter.ToUInt16(buffer, 8);
                var substituteLength = BitConverter.ToUInt16(buffer, 10);
                // The offset counts from the path buffer and the length is in bytes, so a length
                // of 24 gives 12 UTF-16 characters.
                var target = Encoding.Unicode.GetString(buffer, pathBuffer + substituteOffset, substituteLength);
                // A substitute name such as \??\C:\Data comes back as C:\Data. A relative link
                // target has no prefix and is returned as stored.
                return target.StartsWith(NonInterpretedPrefix) ? target.Substring(NonInterpretedPrefix.Length) : target;
            }
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, FileShare dwShareMode,
            IntPtr lpSecurityAttributes, FileMode dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize,
            byte[] lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, IntPtr lpOverlapped);
    }
}
