namespace JalvaRa.Utils
{
    using JalvaRa.Diagnostics;
    using JalvaRa.FileSystem;
    using JalvaRa.Interop.Windows;
    using JalvaRa.SyncEngine;
    using System;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;

    /// <summary>
    ///     A class that provides utilities for working with files.
    /// </summary>
    public static class FileDeleter
    {
        /// <summary>
        ///     Maximum number of retries to delete a file.
        /// </summary>
        private const int MAX_LOCKFILE_RETRY = 2;

        /// <summary>
        ///     The Local lock file error.
        /// </summary>
        private const int ERROR_SHARING_VIOLATION = 0x20;

        /// <summary>
        ///     The Local lock file error.
        /// </summary>
        private const int ERROR_LOCK_VIOLATION = 33;

        /// <summary>
        ///     Native method to call the Deleting method in libSFFileMonitor.
        /// </summary>
        /// <param name="fullFileName">The full file path of the file.</param>
        /// <returns>
        ///     A number indicating success or giving an error code.
        /// </returns>
        [DllImport("libSFFileMonitor.I", SetLastError = false)]
        internal static extern SfResult SfFileMonitorDeleteFile([In] string fullFileName);

        /// <summary>
        /// Deletes a file recursively and \ or permenantly .
        /// </summary>
        /// <param name="fullFileName">The full output file name.</param>
        /// <returns>True, if the function completed successfully otherwise returns false.</returns>
        public static Boolean DeleteFilePermanently(string fullFileName)
        {
            // Only an existing file or folder is passed on, always with permanent deletion and a
            // full-control permission reset. A path that is already gone counts as success.
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            //// When deleting a root folder make sure that it doesn't exist after the remote wipe has been called
            //// eg. The Download folder in Windows Desktop mode
            if (File.Exists(fullFileName) || Directory.Exists(fullFileName))
            {
                trace.Log("Root folder exists after remote wipe");

                if (DeleteFile(fullFileName, true, fullPermissionRequired: true))
                {
                    trace.Log("Successfully deleted file {0}", fullFileName);
                    trace.Exit();
                    return true;
                }

                trace.Error("Unable to delete file {0}", fullFileName);
                trace.Exit();
                return false;
            }

            // Nothing to delete, so callers get the same true as after a successful delete.
            trace.Log("File {0} does not exist", fullFileName);
            trace.Exit();
            return true;
        }

        /// <summary>
        /// Deletes a file recursively and \ or permanently .
        /// </summary>
        /// <param name="fullFileName">The full output file name.</param>
        /// <param name="permanentDeletion">True, if you want the file to be deleted permanently.</param>
        /// <param name="fullPermissionRequired">Call SetFolderPermissions to ensure we have full access to this item.</param>
        /// <returns>True, if the function completed successfully otherwise returns false.</returns>
        public static Boolean DeleteFile(
                                        string fullFileName,
                                        Boolean permanentDeletion,
                                        Boolean fullPermissionRequired)
        {
            // Returns false instead of throwing on every failure path, including exceptions raised
            // inside the try block.
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Stays zero until the buffer is allocated, so the finally block frees only memory
            // that exists. On Mono it stays zero.
            IntPtr pointerIn = IntPtr.Zero;

            // Reset folder permisions
            // We use full permissions because 
            //  a) We can't cope with deleting read-only files 
            //  b) Using this method deletes recursively incase permissions have been lost. 
            //     Which is useful for mapped network drives eg. Dropbox/OneDrive mounted drives where 
            //     we loose permissions whilst sync'ing
            if (fullPermissionRequired
                && !PermissionManagerFactory.GetPermissionManager().SetFolderPermissions(Permissions.FullControlPermissions, fullFileName))
            {
                // Without full control the delete is not attempted at all.
                trace.Exit();
                return false;
            }

            try
            {
                if (!CommonUtils.IsMono)
                {
                    // pFrom is a list of null-terminated strings ended by one more null, so two
                    // nulls are appended. In UTF-16, "C:\a" plus the two nulls is 6 chars, which
                    // is 12 bytes.
                    byte[] fileNameBytes = Encoding.Unicode.GetBytes($"{fullFileName}\0\0");
                    // The struct holds a raw pointer, so the buffer lives in unmanaged memory
                    // until the finally block frees it.
                    pointerIn = Marshal.AllocHGlobal(fileNameBytes.Length);
                    Marshal.Copy(fileNameBytes, 0, pointerIn, fileNameBytes.Length); // structure inside of allocated memory

                    // With permanentDeletion only error UI is suppressed. Otherwise FOF_ALLOWUNDO
                    // sends the item to the Recycle Bin, and FOF_WANTNUKEWARNING warns if it
                    // cannot be recycled.
                    var sf = new Shell32.SHFILEOPSTRUCT
                    {
                        hwnd = IntPtr.Zero, // can be null or a window handle (determines the parent window of dialog box displayed by the SHFileOperation)
                        wFunc = (uint)Shell32.FileFuncFlags.FO_DELETE, // Which task or operation to perform (rename, delete, copy)
                        pFrom = pointerIn, // array of strings containing one or more filenames, null up to double zero
                        pTo = IntPtr.Zero, // null or destination path
                        fFlags = (ushort)
                        (permanentDeletion
                            ? (Int32)Shell32.FileOperationFlags.FOF_NOERRORUI
                            : (Int32)Shell32.FileOperationFlags.FOF_ALLOWUNDO | (Int32)Shell32.FileOperationFlags.FOF_WANTNUKEWARNING)
                    };
                    // These flags are added in both modes, so the shell shows no confirmation
                    // prompts or progress window.
                    sf.fFlags |= (Int32)Shell32.FileOperationFlags.FOF_FILESONLY | (Int32)Shell32.FileOperationFlags.FOF_NOCONFIRMATION | (Int32)Shell32.FileOperationFlags.FOF_SILENT;
                    sf.fAnyOperationsAborted = false; // Indicates if the user aborted any file operations before they were completed. 
                    sf.hNameMappings = IntPtr.Zero; // This member is reserved and must be zero. 
                    sf.lpszProgressTitle = null; // Changes the caption of the progress dialog box itself. Set lpszProgressTitle only if the FOF_SIMPLEPROGRESS flag is specified in fFlags.

                    // SHFileOperation()'s argument pFrom can't be null, it has to point to two nulls (char) in a row
                    // 33 - ERROR_LOCK_VIOLATION - file is locked by some other task say Windows Search
                    // 32 - ERROR_SHARING_VIOLATION - file is locked by some other task say Windows Search
                    Int32 numRetry = 0;
                    Int32 returnCode;
                    // Lock and sharing violations are retried. With MAX_LOCKFILE_RETRY at 2, the
                    // shell is called at most three times, with two 20 ms pauses between calls.
                    while (true)
                    {
                        returnCode = Shell32.SHFileOperation(ref sf);
                        if (returnCode == Shell32.ERROR_SUCCESS)
                        {
                            break;
                        }

                        if (returnCode == ERROR_LOCK_VIOLATION || returnCode == ERROR_SHARING_VIOLATION)
                        {
                            trace.Log(string.Format("SHFileOperation returned {0} for file {1}. Retrying", returnCode, fullFileName));
                            numRetry++;
                            if (numRetry > MAX_LOCKFILE_RETRY)
                            {
                                // The finally block still frees pointerIn on this path.
                                return false;
                            }

                            Thread.Sleep(20); ////give some more time and try again.
                            continue;
                        }

                        trace.Error(string.Format("SHFileOperation returned {0} for file {1}", returnCode, fullFileName));
                        trace.Exit();
                        return false;
                    }
                }
                else ////Mac OS
                {
                    // The native call takes the plain path; no double-null buffer is built on this
                    // branch.
                    var result = SfFileMonitorDeleteFile(fullFileName);
                    if (result != SfResult.Success)
                    {
                        trace.Error("Error Deleting File {0} on Mac OS. SfResult: {1}", fullFileName, result);
                        trace.Exit();
                        return false;
                    }
                }
            }
            catch (Exception excp)
            {
                trace.Error("When trying to delete file {0} an exception took place: ", fullFileName);
                trace.Except(excp);
                trace.Exit();
                return false;
            }
            finally
            {
                if (!CommonUtils.IsMono && pointerIn != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pointerIn);
                }
            }

            trace.Log("File {0} deleted successfully.", fullFileName);
            trace.Exit();
            return true;
        }

        /// <summary>
        /// Deletes a file permanently - recursive method.
        /// </summary>
        /// <param name="fullFileName">The input file.</param>
        public static void DeleteFilePermanentlyRecursiveMethod(string fullFileName)
        {
            // Works depth first. For each subdirectory, its files get normal attributes and are
            // deleted, then the subdirectory is recursed into; the given path is deleted last.
            // Files directly under fullFileName go with that final call. DeleteFile results are
            // ignored, and the first exception stops the rest and is only logged.
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                // Throws if fullFileName is a file or is missing, which lands in the catch, so a
                // directory path is expected.
                String[] subdirectoryEntries = Directory.GetDirectories(fullFileName);

                foreach (string item in subdirectoryEntries)
                {
                    var files = Directory.GetFiles(item);
                    foreach (var file in files)
                    {
                        File.SetAttributes(file, FileAttributes.Normal); ////set attributes for each file to make sures they get deleted
                        DeleteFile(file, true, fullPermissionRequired: true);
                    }
                    DeleteFilePermanentlyRecursiveMethod(item);
                }

                DeleteFile(fullFileName, true, fullPermissionRequired: true);
            }
            catch (Exception exc)
            {
                trace.Except(exc);
                trace.Error("Error while deleting file/directory {0}", fullFileName);
            }

            trace.Exit();
        }
    }
}
