/*
 * Measures whether this machine accepts very long folder paths by actually creating one under the
 * temp folder. GetWinMaxFolderLength builds a nested path of about 31732 characters from
 * 248-character segments and tries to create it. When creation succeeds it deletes the top folder
 * of the tree and reports 31732; any failure reports 248. Only the creation outcome decides the
 * result, and cleanup errors are only traced.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Obrotro.MeldaRixSync.Monitor
{
    public class WinMaxFolderLengthGetter
    {
        /// <summary>
        /// Separates a path rejected for its length from other failures, though VerifyLength treats
        /// both as failure.
        /// </summary>
        internal enum CreateDirectoryReturnCode
        {
            DirectoryCreated,
            DirectoryCreateFailed,
            DirectoryPathTooLong
        } ;

        const int LegacyMaxPath = 248; // 260 - 8 - 4 (see below)
        const int MaxCheckLength = 31;
        const int FolderAdjustment = 12; // The user folder (i.e /users/username/) + one slash
        /// <summary>
        /// Temp folder path with no trailing backslash, so lengths and separators are counted
        /// exactly once.
        /// </summary>
        readonly string _tempDir;

        public WinMaxFolderLengthGetter()
        {
            _tempDir = Path.GetTempPath();
            if (_tempDir.EndsWith("\\")) // Expected on Win10.
            {
                // TrimEnd removes every trailing backslash, not just one.
                _tempDir = _tempDir.TrimEnd("\\".ToCharArray());
            }
        }

        public int GetWinMaxFolderLength()
        {
            int winMaxFolderLength;
            try
            {
                // The long length is tried once, and no intermediate lengths are tested.
                winMaxFolderLength = VerifyLength(31732) ? 31732 : LegacyMaxPath;
            }
            catch (Exception e)
            {
                // If an error occurs set length to max path.
                Trace.WriteLine(string.Format("GetWinMaxFolderLength: Exception: {0}", e.Message));
                winMaxFolderLength = LegacyMaxPath;
            }
            Trace.WriteLine(string.Format("GetWinMaxFolderLength: Maximum directory length is {0}", winMaxFolderLength));
            return winMaxFolderLength;
        }

        /// <summary>
        /// Creates the generated path; on success it deletes the whole generated tree and returns
        /// true, and on a too-long or other failure it returns false without cleanup.
        /// </summary>
        private bool VerifyLength(int length)
        {
            var dirPath = GenerateDirectoryPath(length);
            CreateDirectoryReturnCode retVal = CreateDirectory(dirPath);

            if (retVal == CreateDirectoryReturnCode.DirectoryCreateFailed)
                return false;

            // parse the path down to the base folder and delete the entire structure
            if (retVal == CreateDirectoryReturnCode.DirectoryCreated)
            {
                CleanupDirectory(GetBasePath(dirPath));
            }

            // Do we have a winner?
            return retVal == CreateDirectoryReturnCode.DirectoryCreated;
        }

        /// <summary>
        /// Returns the temp folder plus the first generated segment, so a temp folder C:\T and path
        /// C:\T\aaa\bbb give C:\T\aaa, and a recursive delete of that removes the whole tree.
        /// </summary>
        private string GetBasePath(string path)
        {
            var dirPath = new StringBuilder(_tempDir);

            dirPath.Append(Path.DirectorySeparatorChar);
            var remainder = path.Substring(_tempDir.Length + 1);

            var arrDirTokens = remainder.Split("\\".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            dirPath.Append(arrDirTokens[0]);

            return dirPath.ToString();
        }

        /// <summary>
        /// Fills the remaining length with segments of 248 repeated letters, cycling a to z, plus a
        /// shorter final segment. For a 40-character temp folder and length 31732, dirLength is
        /// 31692, giving 127 full segments and then one of 196; separators are not counted against
        /// dirLength.
        /// </summary>
        private string GenerateDirectoryPath(int length)
        {
            int dirLength = length - _tempDir.Length;
            // A temp path already at or beyond the target length yields null, which
            // CreateDirectory turns into DirectoryCreateFailed through its general catch.
            if (dirLength <= 0)
                return null;

            var dirPath = new StringBuilder(_tempDir);
            char fillChar = 'a';

            while (dirLength > LegacyMaxPath)
            {
                dirPath.Append(Path.DirectorySeparatorChar);
                dirPath.Append(fillChar, LegacyMaxPath);
                fillChar++;

                if (fillChar > 'z')
                    fillChar = 'a';

                dirLength -= LegacyMaxPath;
            }

            if (dirLength > 0)
            {
                // The fill letter advances once more here, so the final segment skips a letter; in
                // the example above it uses y rather than x.
                fillChar++;
                if (fillChar > 'z')
                    fillChar = 'a';

                dirPath.Append(Path.DirectorySeparatorChar);
                dirPath.Append(fillChar, dirLength);
            }

            return dirPath.ToString();
        }

        /// <summary>
        /// Maps the outcome of Directory.CreateDirectory, which creates every missing folder along
        /// the path, to a return code instead of letting it throw.
        /// </summary>
        private CreateDirectoryReturnCode CreateDirectory(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                return CreateDirectoryReturnCode.DirectoryCreated;
            }
            catch (PathTooLongException)
            {
                return CreateDirectoryReturnCode.DirectoryPathTooLong;
            }
            catch (Exception)
            {
                return CreateDirectoryReturnCode.DirectoryCreateFailed;
            }
        }
        
        private void CleanupDirectory(string path)
        {
            try
            {
                // The recursive delete of the base folder removes all the nested segments.
                Directory.Delete(path, true);
            }
            catch (Exception e)
            {
                Trace.WriteLine($"CleanupDirectory {path}: Exception: {e.Message}");
            }
        }
    }
}
