using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Obrotro.MeldaRix.GarsaVan.Events;
using Obrotro.MeldaRix.GarsaVan.Events.Models.Database;
using Obrotro.MeldaRix.GarsaVan.Interop.Mono;
using Obrotro.MeldaRix.GarsaVan.Properties;
using Obrotro.MeldaRix.Services;
using JalvaRa;
using JalvaRa.Diagnostics;
using JalvaRa.FileSystem;
using JalvaRa.Interop.Mono.Mac.Keychain;
using JalvaRa.Interop.Windows;
using JalvaRa.SyncEngine;
using JalvaRa.SyncEngine.Dashboard;
using JalvaRa.Utils;
using SyncCommon;

using Crypt32     = JalvaRa.Interop.Windows.Crypt32;
using FileSystem  = JalvaRa.Interop.Windows.FileSystem;
using Kernel32    = JalvaRa.Interop.Windows.Kernel32;
using LitJson;
using MonoSFFileMon = Obrotro.MeldaRix.GarsaVan.Interop.Mono.SFFileMon;
using SettingsClass = SyncCommon.Settings.Settings;
using AppSettingsClass = SyncCommon.Settings.AppSettings;


namespace Obrotro.MeldaRix.GarsaVan.Utils
{
    public static class SFSUtils
    {
        public  const int ERROR_ACCESS_DENIED = 5;

        private static bool?   _IsMono = null;
        private static string  _analyticsOsVersion;

        [DllImport("/System/Library/Frameworks/CoreServices.framework/CoreServices")]
        internal static extern short Gestalt(int selector, ref int response);

        /// <summary>
        /// Returns if we are running in mono of not
        /// </summary>
        internal static bool IsMono
        {
            get
            {
                // The check runs once and is cached. Concurrent first calls may each compute it,
                // but they store the same value.
                if (_IsMono == null)
                {
                    try
                    {
                        Type type = Type.GetType("Mono.Runtime");
                        _IsMono = (type != null);
                    }
                    catch
                    {
                        _IsMono = false;
                    }
                }
                return _IsMono.Value;
            }
        }

        /// <summary>
        /// gets OS version for Analytics reporting purposes
        /// </summary>
        /// <returns></returns>
        internal static string AnalyticsOSVersion()
        {
            // The cache is refilled only while the value is empty, so a non-empty result is
            // computed once.
            if (string.IsNullOrEmpty(_analyticsOsVersion))
            {
                _analyticsOsVersion = _GetAnalyticsOSVersion();
            }
            return _analyticsOsVersion;
        }

        /// <summary>
        /// Returns the application id for the current platform
        /// </summary>
        public static string AppId
        {
            get
            {
                if (!IsMono)
                {
                    return Globals.DefaultWindowsAppId;
                }
                return Globals.DefaultMacAppId;
            }
        }

        /// <summary>
        /// Returns the application name
        /// </summary>
        public static string AppName
        {
            get
            {
                return Globals.DefaultAppName;
            }
        }

        /// <summary>
        /// gets OS version for Analytics reporting purposes
        /// </summary>
        /// <returns></returns>
        private static string _GetAnalyticsOSVersion()
        {
            if (IsMono)
            {
                return MacintoshOSInfoString();
            }
            else
            {
                PlatformID platform = System.Environment.OSVersion.Platform;
                int minorVersion = 0;

                switch (platform)
                {
                    case PlatformID.Win32S: return "Win 3.1"; // unlikely;
                    case PlatformID.WinCE:  return "Win CE";

                    case PlatformID.Win32Windows: {

                        minorVersion = System.Environment.OSVersion.Version.Minor;
                        switch (minorVersion)
                        {
                            case 0:  return "Win95"; // unlikely;
                            case 10: return "Win98"; // unlikely;
                            case 90: return "WinME"; // unlikely;
                        }
                        break;
                    }

                    case PlatformID.Win32NT: {

                        int majorVersion = System.Environment.OSVersion.Version.Major;
                        switch (majorVersion)
                        {
                            case 3: return "NT 3.51"; // unlikely;
                            case 4: return "NT 4.0";  // unlikely;

                            case 5: {
                                minorVersion = System.Environment.OSVersion.Version.Minor;
                                switch (minorVersion)
                                {
                                    case 0: return "Win2000"; // unlikely
                                    case 1: return "WinXP";   // likely
                                    case 2: return "Win2003";
                                }
                                break;
                            }

                            case 6: {
                                minorVersion = System.Environment.OSVersion.Version.Minor;
                                switch (minorVersion)
                                {
                                    case 0:  return "Vista/Win2008Server";
                                    case 1:  return "Win7/Win2008Server R2";
                                    // Without an OS compatibility manifest, later Windows releases
                                    // also report 6.2 to .NET Framework and land here.
                                    case 2:  return "Win8/Win2012Server";
                                }
                                break;
                            }

                            case 10: return "Windows 10";
                        }
                        break;
                    }

                    // Platforms other than Windows, e.g. Unix, are formatted as "Unix/v5.4".
                    // Unmatched Windows versions fall through to "Unknown".
                    default:
                        return String.Format("{0}/v{1}.{2}",
                                             System.Environment.OSVersion.Platform,
                                             System.Environment.OSVersion.Version.Major,
                                             System.Environment.OSVersion.Version.Minor);
                }

                return "Unknown";
            }
        }

        /// <summary>
        /// gets AssemblyInfo about Macintosh OS  e.g. 10.10.1
        /// </summary>
        /// <returns></returns>
        private static string MacintoshOSInfoString()
        {
            int major    = 0;
            int minor    = 0;
            int gestalt  = 0;

            // Gestalt return codes are ignored; a failed query leaves 0 in that part, e.g.
            // "10.0.0".
            SFSUtils.Gestalt(Constants.gestaltSystemVersionMajor, ref major);
            SFSUtils.Gestalt(Constants.gestaltSystemVersionMinor, ref minor);

            SFSUtils.Gestalt(Constants.gestaltSystemVersionBugFix, ref gestalt);
            return String.Format("{0}.{1}.{2}", major, minor, gestalt);
        }

        /// <summary>
        /// detects if the passed string is of format SFGuid e.g "SF634674673290280db8581ec1799c95da424e0e110a38aed0924"
        /// </summary>
        /// <param name="test"></param>
        /// <returns></returns>
        internal static bool IsSFGuid(this string test)
        {
            try
            {
                // The first three characters are dropped and replaced with "000", and the result
                // must parse as a Guid. A null or shorter-than-three string throws, and that is
                // caught, so the method returns false.
                new Guid("000" + test.Substring(3));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Convert the filename for the local filesystem so that it's compatible, 
        /// </summary>
        /// <param name="filename">the filename</param>
        /// <returns></returns>
        internal static string FormatForFileSystem(string filename)
        {
            // Remove surrounding spaces and periods
            filename = filename.Trim(' ', '.');

            StringBuilder outStr = new StringBuilder(filename.Length);

            char[] invalidChars = Path.GetInvalidFileNameChars();
            foreach (char c in filename)
            {
                // Replace double quotes with single quotes and drop other illegal characters; removing quotes entirely
                // wouldn't account for multi-file patterns, so to be safe we'll just keep a quote character.
                if (c == '"')
                {
                    outStr.Append('\'');
                }
                else if (!invalidChars.Contains(c))
                {
                    outStr.Append(c);
                }
            }

            return outStr.ToString();
        }


        /// <summary>
        /// Determines whether a file shoud be included in the sync engine based on its filename.
        /// </summary>
        /// <param name="filename">filename</param>
        /// <returns>whether the path should be included in the sync engine</returns>
        internal static bool IsValidFilenameForSync(this string filename)
        {
            bool isValid = true;
            // The extension and suffix checks are case-sensitive (ignoreCase is false) and
            // culture-invariant.
            if (AppSettingsClass.Files.ExcludedFilenames.Contains(filename)
                || AppSettingsClass.Files.ExcludedExtensions.Contains(Path.GetExtension(filename))
                || filename.EndsWith(Globals.SFPrimeExtension, false, CultureInfo.InvariantCulture))
            {
                isValid = false;
            }

            if (isValid && IsMono)
            {
                // mplayer creates temporary .fuse* files in the source directory and some mono applications create
                // .# files in the source directory too.
                if (filename.StartsWith(".", false, CultureInfo.InvariantCulture)
                    || filename.Equals("Icon\r", StringComparison.OrdinalIgnoreCase))
                {
                    isValid = false;
                }
            }

            return isValid;
        }

        /// <summary>
        /// Determines whether a file is hidden
        /// </summary>
        /// <param name="localFullPath"></param>
        /// <returns></returns>
        internal static bool IsHidden(string localFullPath)
        {
            bool isHidden = false;
            try
            {
                isHidden = (File.GetAttributes(localFullPath) & FileAttributes.Hidden) == FileAttributes.Hidden;
                if (IsMono && !isHidden)
                {
                    isHidden = MonoSFFileMon.IsFileHidden(localFullPath);
                }

            }
            catch
            {
                // don't care.
            }
            return isHidden;
        }

        /// <summary>
        /// Determines whether a file is hidden
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        internal static bool IsHidden(this FileSystemInfo file)
        {
            bool isHidden = false;
            try
            {
                if (file.Exists)
                {
                    isHidden = (file.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden;
                    if (IsMono && !isHidden)
                    {
                        isHidden = MonoSFFileMon.IsFileHidden(file.FullName);
                    }
                }
            }
            catch
            {
                // don't care.
            }
            return isHidden;
        }

        /// <summary>
        /// Determines whether a path should be included in the sync engine based on its filename and hidden status.
        /// </summary>
        /// <param name="localFullPath">the path</param>
        /// <returns>whether the path should be included in the sync engine</returns>
        internal static bool IsValidForSync(this string localFullPath)
        {
            return (IsValidFilenameForSync(Path.GetFileName(localFullPath)) && !IsHidden(localFullPath));
        }

        /// <summary>
        /// Recursively counts files within a path.
        /// </summary>
        /// <param name="folderPath">path of the folder</param>
        /// <returns>count of files</returns>
        internal static int GetFileCountRecursive(string folderPath)
        {
            // Count files
            string[] subpaths = { };
            string[] filenames = { };

            try
            {
                subpaths = Directory.GetDirectories(folderPath);
                filenames = Directory.GetFiles(folderPath);
            }
            catch (System.UnauthorizedAccessException)
            {
                return 0;
            }

            int count = filenames.Length;

            foreach (var subfolder in subpaths)
            {
                count += GetFileCountRecursive(subfolder);
            }

            return count;
        }

        /// <summary>
        /// Decrypt a string encrypted by our windows code or the macKeychain wrapper.
        /// </summary>
        /// <param name="base64encodedEncryptedPassword"></param>
        /// <returns></returns> 
        internal static string DecodeEncryptedString(string base64encodedEncryptedPassword)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Every failure path returns String.Empty, so callers cannot tell a failed decrypt
            // from an empty secret.
            if (string.IsNullOrEmpty(base64encodedEncryptedPassword))
            {
                funcTrace.Error("Attempting to decrypt empty string; returning empty string (failure) immediately");
                funcTrace.Exit();
                return String.Empty;
            }

            // In mono passing \0 to FromBase64String prints an error and mono.
            byte[] payload = null;
            try
            {
                payload = Convert.FromBase64String(base64encodedEncryptedPassword);
            }
            catch (Exception e)
            {
                funcTrace.Log("Passed in string was not Base64 encoding.");
                funcTrace.Private("String = {0}", base64encodedEncryptedPassword);
                funcTrace.Except(e);
                return String.Empty;
            }

            string result    = String.Empty;
            bool   didDecode = false;

            if (IsMono)
            {
                result    = System.Text.Encoding.UTF8.GetString(payload);
                // The Mac payload is UTF-8 text in two newline-separated fields, passed to the
                // keychain lookup as its two arguments. Trailing NULs are trimmed first; any other
                // number of fields leaves didDecode false, so the result is empty.
                string[] fields = result.TrimEnd('\0').Split('\n');

                if (fields.Length == 2)
                {
                    try
                    {
                        if (!new MacKeychain().RetrivePassword(fields[0], fields[1], out result))
                        {
                            didDecode = false;
                            result = String.Empty;
                        }
                        else
                        {
                            didDecode = true;
                        }
                    }
                    catch (Exception e)
                    {
                        funcTrace.Error("Exception in Mac keyChain.RetrievePassword");
                        funcTrace.Private("String = {0}", base64encodedEncryptedPassword);
                        funcTrace.Except(e);
                        result = String.Empty;
                    }
                }
            }
            else
            {
                try
                {
                    didDecode = DecryptProtectedData(payload, out result);
                }
                catch (Exception e)
                {
                    funcTrace.Error("Passed in string could not be decoded.");
                    funcTrace.Private("String = {0}", base64encodedEncryptedPassword);
                    funcTrace.Except(e);
                    result = String.Empty;
                }
            }

            if (!didDecode)
            {
                funcTrace.Error("Failed to decrypt data");
                result = String.Empty;
            }

            funcTrace.Exit();
            return result;
        }

        static private bool DecryptProtectedData(byte[] payload, out String output)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            output = String.Empty;

            uint length = (uint)payload.Length;

            IntPtr protectedDataPtr = Marshal.AllocHGlobal((int)length);
            Marshal.Copy(payload, 0, protectedDataPtr, (int)length);

            DATA_BLOB unprotectedDataBlob = new DATA_BLOB();

            DATA_BLOB entropyBlob = new DATA_BLOB();
            entropyBlob.cbData = 0;
            entropyBlob.pbData = IntPtr.Zero;

            DATA_BLOB dataToUnProtectBlob = new DATA_BLOB();
            dataToUnProtectBlob.pbData = protectedDataPtr;
            dataToUnProtectBlob.cbData = length;
            
            CRYPTPROTECT_PROMPTSTRUCT promptStructure = new CRYPTPROTECT_PROMPTSTRUCT();
            promptStructure.cdSize        = (uint)Marshal.SizeOf(typeof(CRYPTPROTECT_PROMPTSTRUCT));
            promptStructure.dwPromptFlags = CryptProtectPromptFlags.CRYPTPROTECT_PROMPT_NONE;
            promptStructure.hwndApp       = IntPtr.Zero;
            promptStructure.szPrompt      = null;

            String tempDescStr;

            // Decryption uses no extra entropy and forbids UI, so it only succeeds for data
            // protected the same way and never shows a prompt.
            if (!Crypt32.CryptUnprotectData(ref dataToUnProtectBlob,
                                            out tempDescStr,
                                            ref entropyBlob,
                                            IntPtr.Zero,
                                            ref promptStructure,
                                            CryptProtectFlags.CRYPTPROTECT_UI_FORBIDDEN,
                                            out unprotectedDataBlob))
            {
                funcTrace.Log("Unable to unprotect the given data. Windows error code was: {0}", Marshal.GetLastWin32Error());
                Marshal.FreeHGlobal(protectedDataPtr);
                return false;
            }

            // CryptProtectData and CryptUnprotectData are configured to overwrite their input buffers before making them free.
            // Overwriting the output buffer does appear to increase the difficulty of obtaining the password by ~20% according to 
            // Ollydbg's profiler: http://www.ollydbg.de/profiler.htm

            Kernel32.RtlSecureZeroMemory(protectedDataPtr, length);
            Kernel32.LocalFree(protectedDataPtr);

            protectedDataPtr = unprotectedDataBlob.pbData;
            length           = unprotectedDataBlob.cbData;
            
            output = Marshal.PtrToStringUni(protectedDataPtr);

            Marshal.FreeHGlobal(protectedDataPtr);
            funcTrace.Exit();
            return true;
        }

        /// <summary>
        /// Delete the content of a folder.  Obviously very dangerous.
        /// </summary>
        /// <param name="folderPath">The folder whose contents we are deleting.</param>
        internal static void DeleteFolderContents(string folderPath)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            try
            {
                var di = new DirectoryInfo(folderPath);
                // Only top-level entries are enumerated; a subfolder is deleted with its contents,
                // and a failure there is swallowed like a locked file.
                foreach (var file in di.EnumerateFileSystemInfos())
                {
                    try
                    {
                        if (file is DirectoryInfo)
                        {
                            ((DirectoryInfo)file).Delete(true);
                        }
                        else
                        {
                            file.Delete();
                        }
                    }
                    catch (Exception)
                    {
                        // probably locked.  We'll just leave it.
                    }
                }
            }
            catch (Exception e)
            {
                funcTrace.Except(e);
            }
            finally
            {
                funcTrace.Exit();
            }
        }

        /// <summary>
        /// Delete all prime db files within a folder and its subfolders.
        /// </summary> 
        /// <param name="filePath">The folder whose prime db files we are deleting.</param>
        internal static bool DeleteAllPrimeDbFiles(this string filePath)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            try
            {
                var di = new DirectoryInfo(filePath);
                // An exception stops the remaining deletions, but the method returns true in every
                // case.
                foreach (var file in di.GetFiles(Globals.SFPrimeFilename + Globals.SFPrimeExtension, SearchOption.AllDirectories))
                {
                    file.Delete();
                }
            }
            catch (Exception e)
            {
                funcTrace.Error("DeleteAllPrimeDbFile failed");
                funcTrace.Except(e);
            }
            funcTrace.Exit();
            return true;
        }

        /// <summary>
        /// Normalizes the specified string to a composed string. On Mac this forces the filename to NFC, 
        /// which is the default string normalization form on Mac and how some locally created files 
        /// will be stored.  On Windows this is a noop, as strings are always composed in standard Windows API 
        /// calls.
        /// </summary>
        /// <param name="original">The string that is to be normalized.</param>
        /// <returns>The normalized string. On non-Mac platforms always the original input string is 
        /// returned.</returns>
        internal static string NormalizeStringToComposed(this string original)
        {
            if (IsMono)
            {
                return original.Normalize(NormalizationForm.FormC);
            }
            return original;
        }

        /// <summary>
        /// Normalizes the specified string to a decomposed string (in NFD). On Mac this forces the filename to NFD, 
        /// which is how many locally created files will be stored.  On Windows this is a noop.
        /// </summary>
        /// <param name="original">The string that is to be normalized.</param>
        /// <returns>The normalized string. On non-Mac platforms always the original input string is 
        /// returned.</returns>
        internal static string NormalizeStringToDecomposed(string original)
        {
            if (IsMono)
            {
                return original.Normalize(NormalizationForm.FormD);
            }
            return original;
        }

        /// <summary>
        /// Try to create a filename for a given file that is unique and does not already exist.
        /// </summary>
        /// <param name="fullpath">Should be complete path but this is determined by the consumers of the API</param>
        /// <param name="filename">Is the name is being decorated</param>
        /// <param name="newFilename">The new filename generated including decorations</param>
        /// <returns>Success or failure.</returns>
        internal static SfResult DecorateAndVerifyUniqueFilename(this string fullpath, string filename, out string newFilename)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            newFilename = String.Empty;
            // Candidates are checked in the folder that holds fullpath, not in any folder part of
            // filename.
            string localextension = Path.GetDirectoryName(fullpath);

            int count = 0;
            const int sanityCheckLimit = 2000;

            while (count < sanityCheckLimit)
            {
                // Numbering starts at 1, so the first candidate is the undecorated conflict name
                // and later ones carry the counter. At most 2000 names are tried; if every one
                // exists, the loop ends with an empty name and the method returns
                // E_SFCONFLICT_ALGORITHM.
                newFilename = SFSUtils.DecorateFilenameForConflictResolution(filename, ++count);
                string fullpath2 = Path.Combine(localextension, newFilename);
                // A candidate is taken only if neither a file nor a folder has that name, so the
                // new copy never collides with either kind of entry.
                if (!File.Exists(fullpath2) && !Directory.Exists(fullpath2))
                {
                    break;
                }
                newFilename = String.Empty;
            }

            if (String.IsNullOrEmpty(newFilename))
            {
                funcTrace.Error("Failed to create a file with a unique name. File '{0}'", fullpath);
                funcTrace.Exit();
                return SfResult.E_SFCONFLICT_ALGORITHM;
            }

            funcTrace.Exit();
            return SfResult.OK;
        }

        internal static string DecorateFilenameForConflictResolution(string filename, int fileCount)
        {
            string addendum = Properties.Resources.SyncConflictFilePostscript;
            // Escape backslashes to ensure the regex remains valid.
            Regex filenameWithConflict = new Regex(@"( \([a-fA-F0-9-]{36}\))+|( - " + addendum + @"( \([0-9]+\))?)");
            // Count 1 gives "Report.docx" -> "Report - <postscript>.docx" and count 3 gives
            // "Report - <postscript> (3).docx", where <postscript> is the resource text.
            string replacementText = String.Format(" - {0}", addendum);
            if (fileCount != 1)
            {
                replacementText = String.Format(" - {0} ({1})", addendum, fileCount);
            }

            // A name that already carries a conflict suffix or a 36-character parenthesised id has
            // that part replaced rather than appended to. This keeps repeated conflicts from
            // stacking suffixes, e.g. "Report - <postscript> (2).docx" at count 3 becomes "Report
            // - <postscript> (3).docx". Because the resource text becomes part of the pattern, any
            // regex characters in it act as pattern syntax.
            if (filenameWithConflict.IsMatch(filename))
            {
                filename = filenameWithConflict.Replace(filename, replacementText);
            }
            else
            {
                // A name with no extension gets the suffix at the end; for "a.b.c" only ".c"
                // counts as the extension.
                string partialFilename = Path.GetFileNameWithoutExtension(filename);
                string extension = Path.GetExtension(filename);
                filename = partialFilename + replacementText + extension;
            }
            return filename;
        }

        /// <summary>
        /// Returns the modified date of a directory entry who
        /// </summary>
        /// <param name="dirEnt"></param>
        /// <returns></returns>
        internal static DateTime GetModifiedDate(this DirectoryEntry4 dirEnt)
        {
            // Precedence is client modified, then client created, then uploaded time; a value of 0
            // or less means unset. The DateTime is built from raw ticks, so its Kind is
            // Unspecified, although the fields are UTC ticks. If nothing is set, the current UTC
            // time is used.
            if (dirEnt.ClientModifiedDateUtcTicks > 0)
            {
            	return new DateTime(dirEnt.ClientModifiedDateUtcTicks);
            }
            
            if (dirEnt.ClientCreatedDateUtcTicks > 0)
            {
                return new DateTime(dirEnt.ClientCreatedDateUtcTicks);
            }
            
            if (dirEnt.UploadedDateUtcTicks > 0)
            {         
                return new DateTime(dirEnt.UploadedDateUtcTicks);
            }
            
            return DateTime.UtcNow;
        }

        /// <summary>
        /// Return the creation time of who
        /// </summary>
        /// <param name="dirEnt"></param>
        /// <returns></returns>
        internal static DateTime GetCreatedDate(this DirectoryEntry4 dirEnt)
        {
            // Same fallback as GetModifiedDate, but modified time is never used.
            if (dirEnt.ClientCreatedDateUtcTicks > 0)
            {
                return new DateTime(dirEnt.ClientCreatedDateUtcTicks);
            }

            if (dirEnt.UploadedDateUtcTicks > 0)
            {
                return new DateTime(dirEnt.UploadedDateUtcTicks);
            }

            return DateTime.UtcNow;
        }

        /// <summary>
        /// <para>Clears ReadOnly attribute of the given File, if it is there.</para>
        /// </summary>
        /// <param name="file">The file from which to remove ReadOnly flag.</param>
        public static void TryRemoveReadOnly(this FileInfo file)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Verbose);

            try
            {
                if ((null != file) && file.Exists && file.IsReadOnly)
                {
                    file.IsReadOnly = false;
                }
            }
            catch (System.Exception ex)
            {
                funcTrace.Log(String.Format("Failed to unset readonly on {0}, proceeding anyway", file.FullName));
                funcTrace.Except(ex);
            }
            finally
            {
                funcTrace.Exit();
            }
        }

        /// <summary>
        /// <para>Sets ReadOnly attribute of the given File, if it is not already in this state.</para>
        /// </summary>
        /// <param name="file">The file to make read only.</param>
        public static void TrySetReadOnly(this FileInfo file)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Verbose);

            try
            {
                if ((null != file) && file.Exists && !file.IsReadOnly)
                {
                    file.IsReadOnly = true;
                }
            }
            catch (System.Exception ex)
            {
                funcTrace.Log(String.Format("Failed to set readonly on {0}, proceeding anyway", file.FullName));
                funcTrace.Except(ex);
            }
            finally
            {
                funcTrace.Exit();
            }
        }

        /// <summary>
        /// Compares two sf ids
        /// </summary>
        /// <param name="sfItemId1"></param>
        /// <param name="sfItemId2"></param>
        /// <returns></returns>
        internal static bool MeldaRixIdsEqual(this string sfItemId1, string sfItemId2)
        {
            return string.Equals(sfItemId1, sfItemId2, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Marks a file as an error in the db.
        /// </summary>
        /// <param name="file">the file to mark as an error.</param>
        /// <param name="error">the error</param>
        internal static SfResult AddErrorToGlobalPrime(this SyncEngineService syncEngineService, StorageFile file, FileErrorCode error)
        {
            // Folders get a trailing separator, e.g. "C:\Sync\Docs\", so a folder entry and a file
            // of the same name stay distinct keys.
            return AddErrorToGlobalPrime(syncEngineService, file.LocalFullPath + (file.IsFolder == true ? Path.DirectorySeparatorChar.ToString() : ""), error);
        }

        /// <summary>
        /// Marks a file (by its path) as an error in the db.
        /// </summary>
        /// <param name="localPath">the path to mark as an error.</param>
        /// <param name="error">the error</param>
        internal static SfResult AddErrorToGlobalPrime(this SyncEngineService syncEngineService, string localPath, FileErrorCode error)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Verbose);

            try
            {
                DataModel dataModel;
                SfResult  errorCode = syncEngineService.GetDashboardDataModel(out dataModel);

                if (errorCode != SfResult.OK)
                    return errorCode;

                funcTrace.Log(FunctionTraceLevel.Info, String.Format("Adding error to dashboard {0} {1}", localPath, error));
                dataModel.ErrorFiles.Add(localPath, error);
                return SfResult.OK;
            }
            catch (Exception e)
            {
                funcTrace.Error("Database error: Failed to add error to GlobalPrime database: ");
                funcTrace.Except(e);
                // A failed write publishes an event as well as returning E_DB_FAILURE; the
                // notification methods below only log.
                syncEngineService.PublishEvent<SyncDatabaseWriteFailedEvent>(new SyncDatabaseWriteFailedEvent());
                return SfResult.E_DB_FAILURE;
            }
            finally
            {
                funcTrace.Exit();
            }
        }

        /// <summary>
        /// Deletes any instances of a particular file from the error and recent file lists of the global prime db.
        /// Must be case-insensitive!
        /// </summary>
        /// <param name="localPath">local path of the file we're deleting all instances of from the db.</param>
        /// <returns></returns>
        public static SfResult RemoveFromGlobalPrime(SyncEngineService syncEngineService, string localPath)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Verbose);

            try
            {
                DataModel dataModel;
                SfResult  errorCode = syncEngineService.GetDashboardDataModel(out dataModel);

                if (errorCode != SfResult.OK)
                    return errorCode;

                // All three lists are cleared in order, and an exception part-way leaves the
                // earlier removals in place.
                dataModel.RecentFiles.RemoveLocalPath(localPath);
                dataModel.ErrorFiles.RemoveLocalPath(localPath);
                dataModel.CICO.ClearCheckOutState(localPath);
                return SfResult.OK;
            }
            catch (Exception e)
            {
                funcTrace.Error(String.Format("Database error {0}: Failed to remove error from GlobalPrime database: ", SfResult.E_DB_FAILURE));
                funcTrace.Except(e);
                syncEngineService.PublishEvent<SyncDatabaseRecordRemovalFailedEvent>(new SyncDatabaseRecordRemovalFailedEvent());
                return SfResult.E_DB_FAILURE;
            }
            finally
            {
                funcTrace.Exit();
            }
        }

        /// <summary>
        /// Adds a notification to the global prime notification list.
        /// </summary>
        /// <param name="localPath">localPath of the file the notification is for.</param>
        /// <param name="fileId">fileId of the file the notification is for.</param>
        /// <param name="notificationCode">enum for the notification.</param>
        /// <returns></returns>
        internal static SfResult AddNotificationToGlobalPrime(this SyncEngineService syncEngineService, string localPath, string fileId, NotificationCode notificationCode)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Verbose);

            try
            {
                DataModel dataModel;
                SfResult  errorCode = syncEngineService.GetDashboardDataModel(out dataModel);

                if (errorCode != SfResult.OK)
                    return errorCode;

                dataModel.Notifications.AddNotification(localPath, fileId, notificationCode);
                return SfResult.OK;
            }
            catch (Exception e)
            {
                funcTrace.Error("Failed to add notification for {0} to GlobalPrime database: {1}", localPath, notificationCode);
                funcTrace.Except(e);
                return SfResult.E_DB_FAILURE;
            }
            finally
            {
                funcTrace.Exit();
            }
        }

        /// <summary>
        /// Removes notifications for a particular item from the global prime notification list.
        /// </summary>
        /// <param name="localPath">localPath of the file the notification is for.</param>
        /// <returns></returns>
        public static SfResult RemoveNotificationsForItemFromGlobalPrime(this SyncEngineService syncEngineService, string localPath)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Verbose);

            try
            {
                DataModel dataModel;
                SfResult errorCode = syncEngineService.GetDashboardDataModel(out dataModel);

                if (errorCode != SfResult.OK)
                    return errorCode;

                dataModel.Notifications.RemoveNotificationsForDeletedItem(localPath, Globals.FileSystemStringComparison);
                return SfResult.OK;
            }
            catch (Exception e)
            {
                funcTrace.Error("Failed to remove notifications for {0} from GlobalPrime database", localPath);
                funcTrace.Except(e);
                return SfResult.E_DB_FAILURE;
            }
            finally
            {
                funcTrace.Exit();
            }
        }

        /// <summary>
        /// <para>When sorting loose files into open in app folders, we need to be able to identify 
        /// that they are specifically loose files in a checkout folder and not simply files which have not yet been 
        /// synced. Therefore, we have to conspicuously tweak their last write dates - just slightly- when they are checked out!</para>
        /// <para>In our entire linux compatible magical world where we never tweak lastwrite,
        /// we fetch a date that is unlikely to occur from the real world and do the tweak here**</para>
        /// </summary>
        /// <returns>agreed upon modified hydration date for checked out files</returns>
        internal static DateTime GetMagicCheckoutHackDateTime()
        {
            // This is the magic timestamp!
            DateTime altLastWriteTime = new DateTime(1984, 11, 24, 0, 0, 0, DateTimeKind.Utc);
            altLastWriteTime.AddTicks(64);

            return altLastWriteTime;
        }


        /// <summary>
        /// <para>Determines whether the  the given full paths are the same.</para>
        /// <para>Note that paths may or may not be case-sensitive depending on the file system we're
        /// running on and on the file underlying file system.</para>
        /// 
        /// 
        /// </summary>
        /// <param name="path1">The first path.</param>
        /// <param name="path2">The second pat.</param>
        /// <returns>true if the filesystem strings are equal, false otherwise.</returns>
        internal static bool LocalPathsEqual(this string path1, string path2)
        {
            // Relative paths are resolved against the process's current directory before
            // comparison.
            return LocalFileSystemStringsEqual(Path.GetFullPath(path1), Path.GetFullPath(path2));
        }

        /// <summary>
        /// <para>Determines whether the two given strings can be used to unambiguously identify the same file (or directory)
        /// in this file system. E.g.) are the same file name on a case insensitive filesystem.</para>
        /// <para>This is slightly more liberal than Path.Compare in that precautions against two identical files 
        /// existing in the same directory are dependent on the underlying file system.</para>
        /// </summary>
        /// <param name="path1">The first path, which is either a relative local path, exactly as it is stored in the db, 
        /// or a fully qualified local path.</param>
        /// <param name="path2">The second path, which is either a relative local path, exactly as it is stored in the db, 
        /// or a fully qualified local path.</param>
        /// <returns>true if the filesystem strings are equal, false otherwise.</returns>
        private static bool LocalFileSystemStringsEqual(string path1, string path2)
        {
            // Both sides are composed to NFC first on Mac, so decomposed and composed spellings of
            // the same name match. Case sensitivity then follows the configured file-system
            // option.
            return String.Equals(SFSUtils.NormalizeStringToComposed(path1),
                                 SFSUtils.NormalizeStringToComposed(path2),
                                 AppSettingsClass.Options.FileSystemCaseSensitive ?
                                        StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// <para>Determines whether the  the given names are the same.</para>
        /// <para>Note that files names may or may not be case-sensitive depending on the file system we're
        /// running on and on the file underlying file system. Also this may do some normalization of the file name
        /// before comparison.</para>
        /// </summary>
        /// <param name="filename1">The first path.</param>
        /// <param name="filename2">The second pat.</param>
        /// <returns>true if the filenames are equal, false otherwise.</returns>
        internal static bool LocalFileNamesEqual(this string filename1, string filename2)
        {
            return LocalFileSystemStringsEqual(filename1, filename2);
        }


         /// <summary>
        /// <para>Reliable string copy function!</para>
        /// <para>C# String handling on Mac exhibits a bug where it erroneously preserves Trademark symbols and possibly 
        /// other UINormalization Form D information in the string.</para>
        ///
        /// <para>This routine can be used to thoroughly duplicate a string at any time and by design prevents
        /// the original bug from poisoning program logic.</para>
        /// </summary>
        /// <param name="source">Original Source String</param>
        /// <returns>The Copied Success</returns>
        public static string SafeStringCopy(this string source)
        {
            if (source != null)
            {
                return String.Copy(source);
            }
            return null;
        }


        /// <summary>
        /// Notify the sync engine that it should close down.
        /// </summary>
        public static void ShutdownSyncEngine()
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            try
            {
                // The "Global\" prefix puts the event in the machine-wide namespace, so it reaches
                // an engine in another session. The name must match the one the engine opens.
                using (var closeWait = SecureEventWaitHandle.Open("Global\\SyncEngineCloseRequest2", funcTrace))
                {
                    if (closeWait.IsAvailable)
                    {
                        closeWait.Set();
                        funcTrace.Log("SyncEngine close event signalled");
                    }
                    else
                    {
                        funcTrace.Error(
                            "A problem occurred trying to notify the sync engine that it should close too.\r\n");
                    }
                }
            }
            catch (Exception e)
            {
                funcTrace.Error("Exception trying to notify the sync engine that it should close: " + e);
            }
            finally
            {
                funcTrace.Exit();
            }
        }

        /// <summary>
        /// Executes a protocol handler command
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        static public string execProtocolHandler(SyncEngineService syncEngineService, string json)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Verbose);

            ProtocolHandler protHandler = null;
            try
            {
                // Only JSON errors are caught here; any other exception from parsing or Run
                // propagates to the caller.
                protHandler = new ProtocolHandler(syncEngineService, json);
            }
            catch (JsonException e)
            {
                funcTrace.Error("Invalid JSON.");
                funcTrace.Except(e);
            }

            string returnVal = String.Empty;                // if protocol handler succeeds to run without errors ever, this
                                                            // will be the empty string. Otherwise, we do error handling and
                                                            // construct and return the error JSON
            if (protHandler != null)
            {
                returnVal = protHandler.Run();
            }

            // Both invalid JSON and a handler that returns an empty string produce the
            // bad-parameter error response.
            if (String.IsNullOrEmpty(returnVal))
            {
                returnVal = ResponseSerializer.FromResult(SfResult.E_SFCONFLICT_BAD_PARAM);
            }

            funcTrace.Exit();
            return returnVal;
        }

        // Checks is a strings has any non-ascii chars
        private const int maxAscii = 127;
        public static bool IsAscii(string s)
        {
            // Any char above 127 fails, so any surrogate pair does too; a null string throws.
            foreach (char c in s)
            {
                if (c > maxAscii)
                {
                    return false;
                }
            }
            return true;
        }

        private static bool TryToClearReadOnly(string fileName)
        {
            bool success = false;

            try
            {
                if (File.Exists(fileName) == true)
                {
                    // We need to explicitly accessing the file attributes because updating the last hydration 
                    // date triggers a folder rename which triggers the SyncEngine to accidentally download down a newer version 
                    // of what it thinks is a loose file. Which would cause a file name conflict (as that new version is different from the hydrated version).
                    FileInfo fInfo = new FileInfo(fileName);

                    if (fInfo.IsReadOnly == true)
                    {
                        // Setting Normal clears every other attribute too, such as Hidden, not
                        // just ReadOnly.
                        File.SetAttributes(fileName, FileAttributes.Normal);
                    }
                }

                // A path that does not exist also counts as success.
                success = true;
            }

            catch (UnauthorizedAccessException)
            {
                Trace.WriteLine(string.Format("File.SetAttributes threw Access Denied for file {0}", fileName));
            }

            // if we cannot clear the readonly status return the error
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("File.SetAttributes threw {0}", ex));
            }

            return success;
        }

        /// <summary>
        /// does the equivalent of File.Move() but provides the ability to overwrite existing files
        /// </summary>
        /// <param name="sourceFileName"></param>
        /// <param name="destFileName"></param>
        /// <returns>SfResult.OK on success; any other value indicates an error</returns>
        public static SfResult MoveFileReplaceIfExists(string sourceFileName, string destFileName)
        {
            // The result is ignored; if ReadOnly could not be cleared, MoveFileEx reports the
            // failure.
            TryToClearReadOnly(destFileName);

            // COPY_ALLOWED lets the move cross volumes as a copy and delete, and WRITE_THROUGH
            // makes the call return only after the data is flushed. REPLACE_EXISTING overwrites
            // the destination.
            FileSystem.EMoveFileFlags flags = FileSystem.EMoveFileFlags.MOVEFILE_WRITE_THROUGH |
                                              FileSystem.EMoveFileFlags.MOVEFILE_COPY_ALLOWED  |
                                              FileSystem.EMoveFileFlags.MOVEFILE_REPLACE_EXISTING;

            if (!FileSystem.MoveFileEx(sourceFileName, destFileName, flags))
            {
                int errorCode = Marshal.GetLastWin32Error();
                switch (errorCode)
                {
                    // Access denied is reported as a lock so callers can retry; every other Win32
                    // error maps to E_FAIL.
                    case ERROR_ACCESS_DENIED:
                        return SfResult.WIN32_ERROR_LOCK;

                    default:
                        return SfResult.E_FAIL;
                }
            }
            return SfResult.OK;
        }

        public static bool SetFileTimeStamps(string filePath, long lastWriteTimeUtcTicks, long creationTimeUtcTicks)
        {
            FunctionTrace funcTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            try
            {
                if (!File.Exists(filePath))
                {
                    // A missing file returns false, but when the policy is off the method returns
                    // true without touching any timestamps.
                    return false;
                }

                if (SettingsClass.Policy.PersistFileTimestamp)
                {
                    // Dates are set every time regardless WriteTimes Changed or not. This is to ensure incorrectly stored dates in Prime Db are correctly set
                    IAttributeManager attributeManager = AttributeManagerFactory.CreateAttributeManager();
                    funcTrace.Log(String.Format("Setting local creation dates for file {0} to be: {1}", filePath, creationTimeUtcTicks));
                    // Both times are written on every call, even when unchanged, so wrong values
                    // stored earlier get corrected.
                    attributeManager.SetCreationTimeUtc(filePath, creationTimeUtcTicks);
                    funcTrace.Log(String.Format("Setting local last modified dates for file {0} to be: {1}", filePath, lastWriteTimeUtcTicks));
                    attributeManager.SetLastWriteTimeUtc(filePath, lastWriteTimeUtcTicks);
                }
                return true;
            }
            catch (Exception e)
            {
                funcTrace.Error(String.Format("CreationTimeUtcTicks {0} and/or LastWriteTimeUtcTicks '{1}' was not set for file '{2}':", creationTimeUtcTicks, lastWriteTimeUtcTicks, filePath));
                funcTrace.Except(e);
                return false;
            }
            finally
            {
                funcTrace.Exit();
            }
        }

        public static bool UtcTicksEqual(this long utcTicks1, long utcTicks2)
        {
            if (CommonUtils.IsMono)
            {
                // On Mac, times within one second (10,000,000 ticks of 100 ns) count as equal; on
                // Windows they must match exactly.
                if (Math.Abs(utcTicks1 - utcTicks2) < 10000000L)
                {
                    return true;
                }
            }
            else
            {
                if (utcTicks1 == utcTicks2)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool TickDifferenceIsMinor(this long tickDifference)
        {
            if (CommonUtils.IsMono)
            {
                // The difference is signed, so any negative value counts as minor. The threshold
                // is 1 second on Mac and 2 ms (20,000 ticks) on Windows.
                if (tickDifference < 10000000L)
                {
                    return true;
                }
            }
            else
            {
                if (tickDifference < 20000L)
                {
                    return true;
                }
            }
            return false;
        }

    }

}
