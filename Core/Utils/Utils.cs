/*
 * Static helpers for a sync client that runs on Windows, or on Mono when CommonUtils.IsMono is
 * set. They cover OS checks, drive and path lookups, folder icons, machine naming, per-user
 * encryption and retry delays. For the folder icon, SetMeldaRixFolderIcon reads Desktop.ini
 * through GetTextFileContents, which picks a decoder with GetFileContentEncoding. It then edits or
 * builds the [.ShellClassInfo] entry, writes it back with WriteHiddenUnicodeFile and marks the
 * folder as a system folder. UnsetMeldaRixFolderIcon removes that exact entry and unmarks the
 * folder. GetUserFriendlyMachineName joins the host name with a platform and version tag, within
 * the length limits declared at the top.
 */
using SyncCommon.Settings;
using JalvaRa;
using JalvaRa.Diagnostics;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using JalvaRa.Utils;
using JalvaRa.API;
using JalvaRa.MacDefaults;


namespace JalvaRa.Utils
{
	public class Utils
	{
		/// <summary>
		/// Each value is cast to int and written as the icon index inside the icon file that
		/// Desktop.ini points at.
		/// </summary>
		public enum MeldaRixFolderIcon
		{
			Root = 2, Favorite = 3, Shared = 4, Personal = 5,

			// The names the screens use for the icon of the home folder's job.
			PersonalFolders = Personal, Sync = Personal
		}

		/// <summary>
		/// Limits used by GetUserFriendlyMachineName: the host part is capped at the first value
		/// and the whole name at the second, and the two suffixes pick the platform tag.
		/// </summary>
		public const int UserFriendlyMachineNameMaxLength = 80;
		public const int UserFriendlyMachineNameFirstPartMaxLength = 60;
		public const string WindowsSyncSuffix = "Windows Sync";
		public const string MacSyncSuffix = "Mac Sync";


		/// <summary>
		/// Native export from ShellLibraryHelper.dll; the library is loaded on the first call, so a
		/// missing DLL only fails then.
		/// </summary>
		[DllImport("ShellLibraryHelper.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateShortcut", CallingConvention = CallingConvention.StdCall, SetLastError = false)]
		public static extern bool CreateShortcut(string pTarget, string pWorkDir, string pDesc, string pIconFile, int iconIndex, string pShortcutLoc);

		/// <summary>
		/// True on 6.1 or any later version, so Windows 10 counts too; the Desktop.ini code relies
		/// on this to choose the IconResource form.
		/// </summary>
		public static bool IsWindows7
		{
			get
			{
				Version win7Version = new Version(6, 1);
				return Environment.OSVersion.Version >= win7Version;
			}
		}

		public static bool IsWindows10
		{
			get
			{
				Version win10Version = new Version(10, 0);
				return Environment.OSVersion.Version >= win10Version;
			}
		}

		/// <summary>
		/// WindowsIdentity.GetCurrent(true) returns null unless the thread has its own
		/// impersonation token, so a non-null identity means impersonation; on Mono the answer is
		/// always false.
		/// </summary>
		public static bool IsCurrentThreadImpersonating()
		{
			if (!CommonUtils.IsMono)
			{
				bool isImpersonating = false;

				using (WindowsIdentity current = WindowsIdentity.GetCurrent(true))
				{
					if (current != null)
					{
						isImpersonating = true;
					}
				}

				return isImpersonating;
			}

			return false;
		}

		/// <summary>
		/// Null passes through as null; otherwise reserved characters are percent-encoded, e.g. "a
		/// b/c" becomes "a%20b%2Fc".
		/// </summary>
		public static string UrlEncode(string urlToEncode)
		{
			if (urlToEncode == null)
			{
				return null;
			}

			return Uri.EscapeDataString(urlToEncode); 
		}

		/// <summary>
		/// Builds a Windows-style path to the helper DLL in the same folder as the running
		/// executable.
		/// </summary>
		public static string GetShellLibraryHelperPath()
		{
			return Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "\\ShellLibraryHelper.dll";
		}

		/// <summary>
		/// Appends the fixed resource suffix to the helper path to form a "file,index" icon
		/// location.
		/// </summary>
		public static string GetLibraryIconPath()
		{
			return (GetShellLibraryHelperPath() + ",-101");
		}

		/// <summary>
		/// Matches the path's root against the system drive list by lower-cased full name; a policy
		/// setting short-circuits to Fixed, and a missing root, no match or any exception gives
		/// Unknown.
		/// </summary>
		public static DriveType GetDriveTypeForPath(string path)
		{
			if (Settings.Policy.IgnoreDriveTypeCheck)
			{
				return DriveType.Fixed;
			}

			try
			{
				DirectoryInfo di = new DirectoryInfo(path);
				DirectoryInfo drive = di.Root;
				if (!drive.Exists)
				{
					return DriveType.Unknown;
				}

				foreach (var d in DriveInfo.GetDrives())
				{
					if (drive.FullName.ToLower() == d.RootDirectory.FullName.ToLower())
					{
						return d.DriveType;
					}
				}
				return DriveType.Unknown;
			}
			catch(Exception e)
			{
				Trace.WriteLine(String.Format("Unable to determine drive type: {0}", e.ToString()));
				return DriveType.Unknown;
			}
		}

		/// <summary>
		/// Returns the drive's format name, such as "NTFS", for the path's root; an unknown root,
		/// no matching drive or any exception gives an empty string.
		/// </summary>
		public static string GetFileSystemTypeForPath(string path)
		{
			try
			{
				DirectoryInfo di = new DirectoryInfo(path);
				if (di.Root.Exists)
				{
					var drive = DriveInfo.GetDrives().FirstOrDefault(d => d.RootDirectory.FullName.Equals(di.Root.FullName, StringComparison.OrdinalIgnoreCase));
					return drive != null ? drive.DriveFormat : string.Empty;
				}
				return string.Empty;
			}
			catch (Exception e)
			{
				Trace.WriteLine(String.Format("Unable to determine file system type: {0}", e.ToString()));
				return string.Empty;
			}
		}

		/// <summary>
		/// When PROCESSOR_ARCHITEW6432 is AMD64, ProgramFiles reads e.g. "C:\Program Files (x86)";
		/// cutting at "(x86)" minus one drops the space and leaves "C:\Program Files". That prefix
		/// also covers the x86 folder. The StartsWith checks are case-sensitive.
		/// </summary>
		public static bool IsPathInProgramFilesOrSystemFolder(string path)
		{
			string programFiles = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432");
			string programFilesX86Path = Environment.GetEnvironmentVariable("ProgramFiles");
			string systemRoot = Environment.GetEnvironmentVariable("SystemRoot");
			if (!String.IsNullOrEmpty(programFiles) && programFiles == "AMD64")
			{
				// this is a 64 bit OS, remove "(x86) from programFilesX86Path"
				programFilesX86Path = programFilesX86Path.Substring(0, programFilesX86Path.LastIndexOf("(x86)") - 1);
			}

			if (path.StartsWith(programFilesX86Path) || path.StartsWith(systemRoot))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Hidden entries are ignored, so a folder holding only a hidden Desktop.ini counts as
		/// empty; a missing folder also counts as empty, while any exception counts as not empty.
		/// </summary>
		public static bool IsFolderEmpty(string path)
		{
			// assume true unless we find any non hidden files or folders
			bool isFolderEmpty = true;
			try
			{
				DirectoryInfo di = new DirectoryInfo(path);
				if (di.Exists)
				{
					List<FileSystemInfo> files = new List<FileSystemInfo>();
					files.AddRange(di.GetDirectories());
					files.AddRange(di.GetFiles());

					foreach (FileSystemInfo fs in files)
					{
						if ((fs.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
						{
							isFolderEmpty = false;
						}
					}
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine("Error checking for empty folder. " + e.Message);
				isFolderEmpty = false;
			}

			return isFolderEmpty;
		}

		/// <summary>
		/// Does nothing on Mono; any failure is traced and swallowed, so callers get no error back.
		/// </summary>
		public static void SetMeldaRixFolderIcon(string folderName, string iconFile, MeldaRixFolderIcon icon)
		{
			if (CommonUtils.IsMono)
				return;

			int icoIndex = (int)icon;
			try
			{
				bool fileMissing = false;
				FileInfo fi = new FileInfo(folderName + "\\Desktop.ini");
				if (fi.Exists)
				{
					string contents = GetTextFileContents(fi.FullName);
					if (!String.IsNullOrEmpty(contents))
					{
						// is this a desktop.ini with the icon resource set? 
						if (!contents.Contains("IconResource=") && !contents.Contains("IconFile="))
						{
							// locate the "ShellClassInfo" item and insert the icon index after it.
							// we must start after the newline, or it will not be recognized.
							string key = "[.ShellClassInfo]";
							// Insertion point for the new icon entry: just after the section
							// header and its line break.
							int startIndex = 0;
							if (contents.Contains(key))
							{
								startIndex = contents.IndexOf(key) + key.Length;
								// handle the case where the ShellClassInfo is the last line
								if (startIndex >= contents.Length - 1)
								{
									contents = contents + "\r\n";
								}
								if (contents[startIndex] == '\r')
								{
									startIndex++;
								}
								if (contents[startIndex] == '\n')
								{
									startIndex++;
								}
							}
							else
							{
								// threre is no "ShellClassInfo" section, we need to insert it, then insert the icon index
								contents = contents.Insert(0, key + "\r\n");
								// The inserted header ends in "\r\n", so the entry must go after
								// both characters.
								startIndex = key.Length + 2;
							}
							// We're in the "ShellClassInfo" section, add the icon resource & index
							if (IsWindows7)
							{
								// Windows 7 and later take a single "file,index" entry, while
								// older versions take separate IconFile and IconIndex lines.
								contents = contents.Insert(startIndex, "IconResource=" + iconFile + "," + icoIndex.ToString() + "\r\n");
							}
							else
							{
								contents = contents.Insert(startIndex, "IconFile=" + iconFile + "\r\nIconIndex=" + icoIndex.ToString() + "\r\n");
							}
							WriteHiddenUnicodeFile(fi.FullName, contents);
						}
						else  // icon resource already set to index
						{
							// The device uninstaller will name the file meldarix.ico and put it in the same folder as the 
							// landing.exe file. So the os shouldn't change this file itself when the os does an update.
							int iconResourceIndex = 0;
							if (IsWindows7)
							{
								int iconResourceStart = contents.IndexOf("IconResource");
								iconResourceIndex = contents.IndexOf(',', iconResourceStart);
							}
							else
							{
								iconResourceIndex = contents.IndexOf("IconIndex");
							}
							// Replaces the first digit run after the comma (or after "IconIndex")
							// with the new index, e.g. ",3" becomes ",5" for Personal; if no
							// digits follow, the contents are written back unchanged.
							Regex rx = new Regex("[0-9]+");
							Match match = rx.Match(contents, iconResourceIndex);
							if (match.Success)
							{
								contents = contents.Remove(match.Index, match.Length).Insert(match.Index, icoIndex.ToString());
							}
							WriteHiddenUnicodeFile(fi.FullName, contents);    // write desktop.ini out again
						}
					}
					else
					{
						// An empty or unreadable Desktop.ini is treated like a missing one and
						// rewritten from scratch.
						fileMissing = true;
					}
				}
				else
				{
					// no desktop.ini, create one
					fileMissing = true;
				}

				if (fileMissing)
				{
					// Create a desktop.ini and write the icon setting
					String contents;
					if (IsWindows7)
					{
						contents = "[.ShellClassInfo]\r\nIconResource=" + iconFile + "," + icoIndex.ToString() + "\r\n";
					}
					else
					{
						contents = "[.ShellClassInfo]\r\nIconFile=" + iconFile + "\r\nIconIndex=" + icoIndex.ToString() + "\r\n";
					}
					WriteHiddenUnicodeFile(fi.FullName, contents);
				}
				// set the meldarix folder to a 'system folder' so icon will show up.
				JalvaRa.Interop.Windows.Shlwapi.PathMakeSystemFolder(folderName);
			}
			catch (Exception e)
			{
				Trace.WriteLine("An error occurred trying to set up the MeldaRix folder icon: " + e.ToString());
			}
		}

		/// <summary>
		/// Removes only the exact text Set would have written for this iconFile and index, so an
		/// entry with another index is left in place. The folder is unmarked as a system folder
		/// whenever the file has content.
		/// </summary>
		public static void UnsetMeldaRixFolderIcon(string folderName, string iconFile, MeldaRixFolderIcon icon)
		{
			int icoIndex = (int)icon;
			try
			{
				FileInfo fi = new FileInfo(folderName + "\\Desktop.ini");
				if (fi.Exists)
				{
					string contents = GetTextFileContents(fi.FullName);
					if (!String.IsNullOrEmpty(contents))
					{
						string resourceString;
						if (IsWindows7)
						{
							resourceString = "IconResource=" + iconFile + "," + icoIndex.ToString() + "\r\n";
						}
						else
						{
							resourceString = "IconFile=" + iconFile + "\r\nIconIndex=" + icoIndex.ToString() + "\r\n";
						}
						if (contents.Contains(resourceString))
						{
							int index = contents.IndexOf(resourceString);
							// size - index is just resourceString.Length, so exactly the matched
							// entry and its trailing line break are removed.
							int size = index + resourceString.Length;
							contents = contents.Remove(index, size - index);
							WriteHiddenUnicodeFile(fi.FullName, contents);
						}
						JalvaRa.Interop.Windows.Shlwapi.PathUnmakeSystemFolder(folderName);
					}
				}
			}
			catch (FileNotFoundException)
			{
				Trace.WriteLine("This folder never had an icon set.");
			}
			catch (Exception e)
			{
				Trace.WriteLine("An error occurred trying to set up the MeldaRix folder icon: " + e.ToString());
			}
		}

		// This method determines the file encoding using the BOM (byte order marker).
		private static Encoding GetFileContentEncoding(byte[] contents)
		{
			if (contents.Length >= 3 && contents[0] == 0xEF && contents[1] == 0xBB && contents[2] == 0xBF)
			{
				return Encoding.UTF8;
			}
			else if (contents.Length >= 2 && (contents[0] == 0xFF && contents[1] == 0xFE))
			{
				return Encoding.Unicode;
			}
			else if (contents.Length >= 2 && contents[0] == 0xFE && contents[1] == 0xFF)
			{
				return Encoding.BigEndianUnicode;
			}
			else
			{
				return Encoding.Default;
			}
		}

		// The desktop.ini we write to, must be unicode
		private static void WriteHiddenUnicodeFile(string fileName, string contents)
		{
			FileStream stream = null;
			try
			{
				// Ensure the file exists and has a BOM/byte order marker to indicate it's a UNICODE file
				FileInfo fi = new FileInfo(fileName);
				if (!fi.Exists)
				{
					// A new file gets its attributes right away and again after writing; an
					// existing file is overwritten in place from offset zero.
					stream = fi.Create();
					fi.Attributes = FileAttributes.Hidden | FileAttributes.System | FileAttributes.Archive;
				}
				else
				{
					// The finally block disposes the stream on every path; after Close the extra
					// Dispose has no effect.
					stream = File.Open(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
				}

				List<byte> bytes = new List<byte>(Encoding.Unicode.GetBytes(contents));
				if (bytes[0] != 0xFF || bytes[1] != 0xFE)
				{
					bytes.Insert(0, 0xFE);
					bytes.Insert(0, 0xFF);
				}
				stream.Seek(0, SeekOrigin.Begin);
				stream.Write(bytes.ToArray(), 0, bytes.Count);
				// Make sure the file size gets truncated
				stream.SetLength(bytes.Count);
				stream.Flush();

				// Close the stream before we change the attributes, or else we'll get an exception:
				stream.Close();

				File.SetAttributes(fileName, FileAttributes.Hidden | FileAttributes.System | FileAttributes.Archive);
			}
			finally
			{
				if (stream != null)
					stream.Dispose();
			}
		} 

		/// <summary>
		/// Returns an empty string for a missing file; otherwise reads the whole file in one Read
		/// call and decodes it by its BOM.
		/// </summary>
		private static string GetTextFileContents(string fileName)
		{
			string ret = String.Empty;
			FileInfo fi = new FileInfo(fileName);
			if (fi.Exists)
			{
				using (FileStream stream = fi.Open(FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read))
				{
					byte[] contents = new byte[stream.Length];
					stream.Read(contents, 0, (int)stream.Length);
					Encoding fileEncoding = GetFileContentEncoding(contents);
					ret = fileEncoding.GetString(contents);
					stream.Close();
				}
			}

			return ret;
		}

		/// <summary>
		/// Deletes only files whose extension is ".lnk" in any letter case; a missing file, another
		/// extension or an exception all return false.
		/// </summary>
		public static bool DeleteShortcut(string pathToShortcut)
		{
			bool shortcutDeleted = false;
			try
			{
				FileInfo fileInfo = new FileInfo(pathToShortcut);
				if (fileInfo.Exists && fileInfo.Extension.ToLower() == ".lnk")
				{
					fileInfo.Delete();
					shortcutDeleted = true;
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(String.Format("There was a problem trying to delete the file {0}. Exception {1}", pathToShortcut, e.ToString()));
				shortcutDeleted = false;
			}
			return shortcutDeleted;
		}

		public static void GetMeldaRixAccountComponents(string account, out string subdomain, out string topLevelDomain)
		{
			// A host such as "acme.meldarix.com" gives subdomain "acme" and topLevelDomain
			// "meldarix.com"; a name without dots gives an empty topLevelDomain. A null account
			// throws.
			string[] accountArray = account.Split('.');

			subdomain = accountArray[0];
			topLevelDomain = String.Empty;
			if (accountArray.Length > 0)
			{
				// Later segments are rejoined with dots, so "a.b.c.com" gives subdomain "a" and
				// topLevelDomain "b.c.com".
				for (int i = 1; i < accountArray.Length; i++)
				{
					if (String.IsNullOrEmpty(topLevelDomain))
					{
						topLevelDomain = accountArray[i];
					}
					else
					{
						topLevelDomain = topLevelDomain + "." + accountArray[i];
					}
				}
			}
		}

		/// <summary>
		/// On Mono a "/" is appended so the name matches the form that Windows root names already
		/// have.
		/// </summary>
		public static string GetNormalizedDriveName(string driveName)
		{
			if(CommonUtils.IsMono)
			{
				// Mono doesn't include the trailing / in driveinfo.rootdirectory.fullname:
				driveName += "/";
			}
			return driveName;
		}

		protected static void GetWindowsHardwareInfo(out string systemFamily, out string systemProductName, out string systemManufacturer)
		{
			FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose);

			systemFamily = String.Empty;
			systemProductName = String.Empty;
			systemManufacturer = String.Empty;
			try
			{
				// Opens the registry view that matches the OS bitness so a 32-bit process still
				// reads the 64-bit hive.
				using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
				{
					using (RegistryKey hardWareKey = hklm.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
					{
						if (hardWareKey != null)
						{
							// A missing value comes back as null, so each out value may be null
							// rather than empty.
							systemFamily = (string)hardWareKey.GetValue("SystemFamily");
							systemProductName = (string)hardWareKey.GetValue("SystemProductName");
							systemManufacturer = (string)hardWareKey.GetValue("SystemManufacturer");
						}
					}
				}
			}
			catch (Exception e)
			{
				trace.Except(e);
			}	

			trace.Exit("SystemFamily: '{0}' SystemProductName: '{1}' SystemManufacturer: '{2}'", systemFamily, systemProductName, systemManufacturer);
		}

		public static string GetUserFriendlyMachineName()
		{
			FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

			string result = String.Empty;

			string fqdn = String.Empty;
			// On Windows the name starts as Environment.MachineName and is replaced by the host
			// name plus the DNS suffix; if the lookup throws, the name read so far is kept.
			if (CommonUtils.IsMono)
			{
				fqdn = DefaultsHelper.GetLocalizedComputerName();
			}
			else
			{
				try
				{
					fqdn = Environment.MachineName;
					IPGlobalProperties computerProperties = IPGlobalProperties.GetIPGlobalProperties();
					fqdn = computerProperties.HostName;
					string dnsSuffix = computerProperties.DomainName;
					if (!String.IsNullOrEmpty(dnsSuffix))
					{
						fqdn += ".";
						fqdn += dnsSuffix;
					}
				}
				catch(Exception e)
				{
					trace.Except(e);
				}
			}

			// A name over 60 characters is cut to 57 and given "...", making exactly 60.
			if (fqdn.Length > UserFriendlyMachineNameFirstPartMaxLength)
			{
				fqdn = fqdn.Substring(0, UserFriendlyMachineNameFirstPartMaxLength - 3);
				fqdn += "...";
			}
			string deviceTypePostfix = "(" + (CommonUtils.IsMono ? MacSyncSuffix : WindowsSyncSuffix) + "_" + Tool.GetVersionString() + ")";

			string s = fqdn + " " + deviceTypePostfix;

			// Example: a 60-character name, a space and "(Windows Sync_" plus a five-character
			// version and ")" total 81, which is over 80, so the tag is dropped and only the name
			// is returned.
			if (s.Length > UserFriendlyMachineNameMaxLength)
			{
				result = fqdn;
			}
			else
			{
				result = s;
			}

			trace.Exit("Result: '{0}'", result);
			return result;
		}

		/// <summary>
		/// A null string throws. The padded array's last two bytes stay zero, e.g. "ab" is 4 bytes
		/// and becomes 6. The bytes are protected with DPAPI for the current user with no extra
		/// entropy, so only that user can decrypt them.
		/// </summary>
		public static string Base64EncryptString(string s) 
		{
			byte[] textBytes = Encoding.Unicode.GetBytes(s);

			//Protectdata adds 2 zero bytes to the encrypted string, which causes issues in deserializing the string.
			byte[] paddedBytes = new byte[textBytes.Length + 2];
			textBytes.CopyTo(paddedBytes, 0);

			return Convert.ToBase64String(ProtectedData.Protect(paddedBytes, new byte[0], DataProtectionScope.CurrentUser));
		}

		/// <summary>
		/// An endless sequence, so callers must stop it themselves, e.g. with Take. With first 1s,
		/// max 10s and factor 2 it yields 1, 2, 4, 8, 10, 10 and so on.
		/// </summary>
		public static IEnumerable<TimeSpan> BoundedBackoffIntervals(TimeSpan first, TimeSpan max, double factor)
		{
			var next = first;
			while(true)
			{
				yield return next;
				// Once clamped, next equals max exactly, so the loop keeps yielding max without
				// recomputing it; a first value above max is yielded once and then clamped.
				if(next == max)
				{
				    continue;
				}
				
				next = TimeSpan.FromSeconds(factor * next.TotalSeconds);
				if(next > max)
				{
					next = max;
				}
			}
		}


    }
}
