/*
 * Writes trace output to timestamped log files in one directory, keeping only messages whose
 * category level fits the configured maximum and rolling to a new file once the current one
 * reaches a size limit. The constructor resolves the directory with SetLogPath, then opens the
 * first file through CreateLog, GetLogFilePath and CreateFileName. Accepted writes pass through
 * RotateLogFileIfNecessary, which swaps in a new file and calls CleanupLogs. When too many logs
 * exist, NeedForCompression starts StartCompression on a background thread to zip them, delete the
 * originals and prune old zips. Interlocked counters let only the first concurrent caller of each
 * stage do the work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using JalvaRa.Utils;

namespace JalvaRa.Diagnostics
{
    public class FileTraceListener : TraceListener
    {
        /// <summary>
        /// Shared by every instance and used only for the listener's own entry, exit and exception
        /// messages, so these never go into the log file being managed.
        /// </summary>
        private static DefaultTraceListener _defaultTraceListener = new DefaultTraceListener();

        /// <summary>
        /// Used when WriteLine gets a null or empty category; its trailing '5' gives such messages
        /// level 5.
        /// </summary>
        private const string DefaultCategory = "Trace5";
        /// <summary>
        /// The current file and its writer are always replaced together, and writes go through the
        /// writer.
        /// </summary>
        private FileStream _logFile;
        private StreamWriter _logFileWriter;
        /// <summary>
        /// After a rollover the outgoing pair is kept here, still open, until the next rollover or
        /// Dispose closes it.
        /// </summary>
        private FileStream _logFilePrev;
        private StreamWriter _logFileWriterPrev;
        private string _logFileBaseName;
        /// <summary>
        /// Zero turns rollover off, because RotateLogFileIfNecessary tests for a positive limit
        /// first.
        /// </summary>
        private uint _maxLogFileSizeMB;
        /// <summary>
        /// Counts accepted writes across threads; each value is unique, so at most one write lands
        /// on any given multiple of the check interval.
        /// </summary>
        private long _numberOfWrites;
        /// <summary>
        /// The size is checked only on write 512, 1024, 1536 and so on, so a file can run past the
        /// limit by up to 511 writes before it rolls over.
        /// </summary>
        private const long _numberOfWritesModuloCheck = 512;
        /// <summary>
        /// Counts callers currently inside NeedForCompression; only the caller that raises it from
        /// 0 to 1 scans the directory.
        /// </summary>
        private int

            _zipLauncherCounter;

        /// <summary>
        /// Plays the same role for StartCompression, so only one compression pass runs at a time.
        /// </summary>
        private int _zipRunnerCounter;
        /// <summary>
        /// Passes a zip limit of 0. With that limit, StartCompression deletes every matching zip
        /// after it creates one, including the new archive.
        /// </summary>
        public FileTraceListener(string path, string logFileBaseName, uint level, uint maxLogFileSizeMB, int maxNumOfLogsRetained ) : this(path, logFileBaseName, level, maxLogFileSizeMB, maxNumOfLogsRetained, 0, false) { }
        /// <summary>
        /// These defaults are all overwritten by the main constructor; a message passes the filter
        /// when its level is no higher than _maxLevel.
        /// </summary>
        private uint _maxLevel = 9;
        private int _maxNumOfLogsRetained = -1;
        private long _numberMaxCompressed = -1;
        /// <summary>
        /// Serializes the check-and-swap of the file pairs, so two rollovers cannot interleave
        /// their exchanges.
        /// </summary>
        private readonly object _rotateLogFileLock = new object();

        /// <summary>
        /// Only a negative zip limit is rejected, before anything touches the disk. If the first
        /// file cannot be opened, the writer stays null and every write is silently dropped.
        /// </summary>
        public FileTraceListener(string path, string logFileBaseName, uint level, uint maxLogFileSizeMB, int maxNumOfLogsRetained, int maxNumOfZipLogsRetained, bool overWriteExisting=false)
        {

            if (maxNumOfZipLogsRetained < 0)
            {
                _defaultTraceListener.WriteLine("Exception: " + System.Reflection.MethodBase.GetCurrentMethod().Name + " _maxNumOfLogsRetained is not assigned ");
                throw new ArgumentException("_maxNumOfLogsRetained is not assigned");
            }
            // Must run before CreateLog, because CreateFileName prefixes every file name with
            // LogPath.
            SetLogPath(path);

            _logFileBaseName = logFileBaseName;
            _maxLevel = level;
            _maxLogFileSizeMB = maxLogFileSizeMB;
            _maxNumOfLogsRetained = maxNumOfLogsRetained;
            _numberMaxCompressed = maxNumOfZipLogsRetained;
            _zipLauncherCounter = 0;
            _zipRunnerCounter = 0;
            CreateLog(logFileBaseName, out _logFile, out _logFileWriter, overWriteExisting);
        }



        /// <summary>
        /// Always ends with a directory separator once SetLogPath has run.
        /// </summary>
        public string LogPath { get; private set; }
        /// <summary>
        /// Filled in by CreateLog, e.g. "sync_*.log" for a base name "sync"; the zip pattern
        /// becomes "sync_*.zip" on the same base.
        /// </summary>
        public string FileSearchPattern { get; private set; }
        public string FileSearchZipPattern { get; private set; }

        /// <summary>
        /// An empty path picks a per-platform default. Otherwise environment variables in the path
        /// are expanded, e.g. "%TEMP%\logs". If the directory cannot be created, it falls back to
        /// the temp folder.
        /// </summary>
        private void SetLogPath(string logPath)
        {
            if (string.IsNullOrEmpty(logPath))
            {
                if (CommonUtils.IsMono)
                {
                    // Turns a home ".config" folder into "Library/Logs" under the same home, e.g.
                    // "/home/u/.config" becomes "/home/u/Library/Logs".
                    string @base = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).Replace(".config", "Library/Logs");
                    LogPath = Path.Combine(@base, "MeldaRix", "SyncEngine");
                }
                else
                {
                    LogPath = Path.Combine(Path.GetTempPath(), "MeldaRix");
                }
            }
            else
            {
                LogPath = Environment.ExpandEnvironmentVariables(logPath);
            }

            if (!Directory.Exists(LogPath))
            {
                try
                {
                    Directory.CreateDirectory(LogPath);
                }
                catch
                {
                    LogPath = Path.GetTempPath();
                }
            }

            // The trailing separator is needed because CreateFileName joins LogPath and the base
            // name by plain concatenation.
            if (!LogPath.EndsWith(Path.DirectorySeparatorChar.ToString(), false, CultureInfo.InvariantCulture))
            {
                LogPath += Path.DirectorySeparatorChar;
            }
        }

        /// <summary>
        /// Splits off an extension and sets both search patterns, then opens a uniquely named file.
        /// On any failure it disposes what was opened and returns both outputs as null rather than
        /// throwing. Callers must check both.
        /// </summary>
        private void CreateLog(string logFileBaseName, out FileStream logFile, out StreamWriter logFileWriter, bool overWriteExisting = false)
        {
            _defaultTraceListener.WriteLine("Entry: " + System.Reflection.MethodBase.GetCurrentMethod().Name);

            string ext = ".log";
            string zipExt = ".zip";
            logFile = null;
            logFileWriter = null;
            // The test is "> 0", so a name that only starts with a dot, such as ".trace", keeps
            // the whole name and gets ".log". For example, "sync.txt" gives the base "sync" and
            // the extension ".txt".
            var extStartIndex = logFileBaseName.LastIndexOf('.');
            if (extStartIndex > 0)
            {
                ext = logFileBaseName.Substring(extStartIndex);
                logFileBaseName = logFileBaseName.Substring(0, extStartIndex);
            }
            FileSearchPattern = logFileBaseName + "_*" + ext;
            FileSearchZipPattern = logFileBaseName + "_*" + zipExt;
            try
            {
                var path = GetLogFilePath(logFileBaseName, ext, overWriteExisting);
                _defaultTraceListener.WriteLine("Trace: " + System.Reflection.MethodBase.GetCurrentMethod().Name + " Log file name: " + path);
                // FileMode.Create truncates an existing file, which can only happen here when
                // overWriteExisting is true. FileShare.Read lets other processes read the log
                // while it is open.
                logFile = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                logFileWriter = new StreamWriter(logFile);
            }
            catch (Exception ex)
            {
                _defaultTraceListener.WriteLine("Exception: " + System.Reflection.MethodBase.GetCurrentMethod().Name + " " + ex.ToString());
                if (logFileWriter != null) { logFileWriter.Dispose(); }
                if (logFile != null) { logFile.Dispose(); }
                logFile = null;
                logFileWriter = null;
            }

            _defaultTraceListener.WriteLine("Exit: " + System.Reflection.MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Builds names such as "&lt;LogPath&gt;sync_YYYY-MM-DD_HH-mm-ss.log", or
        /// "...HH-mm-ss(2).log" when an instance number is given. Argument {4} appears in the
        /// format only in that case.
        /// </summary>
        private string CreateFileName(string logFileBaseName, string ext, DateTime dateTime, int? instance = null)
        {
            var format = "{0}{1}_{2:yyyy-MM-dd}_{2:HH-mm-ss}";
            if (instance.HasValue)
            {
                format += "({4})";
            }

            return string.Format(format + "{3}", LogPath, logFileBaseName, dateTime, ext, instance);
        }

        /// <summary>
        /// Takes the time once, so every candidate shares one timestamp. It then tries the suffixes
        /// (2), (3) and so on until it finds an unused name. A third file created in the same
        /// second gets "(3)". With overWriteExisting, the first name is returned even if it exists.
        /// </summary>
        private string GetLogFilePath(string logFileBaseName, string ext, bool overWriteExisting)
        {
            DateTime now = DateTime.Now;

            string path = CreateFileName(logFileBaseName, ext, now);

            var instance = 2;
            while (!overWriteExisting && File.Exists(path))
            {
                path = CreateFileName(logFileBaseName, ext, now, instance);
                instance++;
            }
            return path;
        }

        /// <summary>
        /// Rolls over only when the write count is a multiple of 512, a limit is set and the
        /// whole-megabyte size has reached it. If the new file cannot be opened, writing simply
        /// continues in the current one. Exceptions are reported to the default listener and
        /// swallowed.
        /// </summary>
        private void RotateLogFileIfNecessary(long numberOfWrites)
        {
            if (numberOfWrites % _numberOfWritesModuloCheck == 0)
            {
                lock (_rotateLogFileLock)
                {
                    try
                    {
                        if ((_maxLogFileSizeMB > 0) && (GetFileSizeInMB() >= _maxLogFileSizeMB))
                        {
                            _defaultTraceListener.WriteLine("Trace: " + System.Reflection.MethodBase.GetCurrentMethod().Name + " Current log file name: " + _logFile.Name
                                                  + " NumberOfWrites: " + numberOfWrites);
                            FileStream logFile;
                            StreamWriter logFileWriter;
                            // Uses overWriteExisting false, so a rollover in the same second as
                            // the previous file gets a "(2)"-style suffix instead of truncating
                            // it.
                            CreateLog(_logFileBaseName, out logFile, out logFileWriter);
                            if ((logFile != null) && (logFileWriter != null))
                            {
                                _defaultTraceListener.WriteLine("Trace: " + System.Reflection.MethodBase.GetCurrentMethod().Name + " New log file name: " + logFile.Name);
                                // The older previous pair must be disposed before its references
                                // are overwritten below, or it would stay open with nothing left
                                // to close it.
                                if (_logFileWriterPrev != null) { _logFileWriterPrev.Dispose(); }
                                if (_logFilePrev != null) { _logFilePrev.Dispose(); }
                                // The outgoing current pair is not disposed here. It becomes the
                                // previous pair and stays usable until the next rollover or
                                // Dispose.
                                Interlocked.Exchange(ref _logFilePrev, _logFile);
                                Interlocked.Exchange(ref _logFileWriterPrev, _logFileWriter);
                                Interlocked.Exchange(ref _logFile, logFile);
                                Interlocked.Exchange(ref _logFileWriter, logFileWriter);
                                // Runs after the swap, so the directory scan counts the file that
                                // was just started.
                                CleanupLogs();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _defaultTraceListener.WriteLine("Exception: " + System.Reflection.MethodBase.GetCurrentMethod().Name + " " + ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Public entry to the retention check. It only wraps NeedForCompression with trace
        /// messages.
        /// </summary>
        public void CleanupLogs()
        {
            _defaultTraceListener.WriteLine("Entry: " + System.Reflection.MethodBase.GetCurrentMethod().Name);
            NeedForCompression();

            _defaultTraceListener.WriteLine("Exit: " + System.Reflection.MethodBase.GetCurrentMethod().Name);

        }

        /// <summary>
        /// A concurrent caller that does not raise the counter to 1 skips the scan and returns. If
        /// more log files match FileSearchPattern than the retained count, every match is handed to
        /// a background, below-normal-priority thread, including files still open. For example,
        /// with 5 retained and 6 matches, all 6 are passed on.
        /// </summary>
        public void NeedForCompression()
        {
            _defaultTraceListener.WriteLine("Entry: " + System.Reflection.MethodBase.GetCurrentMethod().Name);

            var localNumberOfCompRunners = Interlocked.Increment(ref _zipLauncherCounter);
            try
            {
                if (localNumberOfCompRunners == 1)
                {
                    if (Directory.Exists(LogPath))
                    {
                        var logDirectory = new DirectoryInfo(LogPath);
                        FileInfo[] files = logDirectory.GetFiles(FileSearchPattern);
                        if (files.Length > _maxNumOfLogsRetained)
                        {
                            try
                            {
                                // A background thread does not keep the process alive at exit, so
                                // a pass still running at shutdown can be cut short.
                                var objThread = new Thread(() => StartCompression(files)) {IsBackground = true, Priority = ThreadPriority.BelowNormal};
                                objThread.Start();
                            }
                            catch (Exception ex)
                            {
                                _defaultTraceListener.WriteLine("Exception: " + System.Reflection.MethodBase.GetCurrentMethod().Name + " " + ex.ToString());
                            }
                        }
                    }
                    // The finally block below still runs on this return, so the counter is always
                    // decremented.
                    return;
                }
            }
            catch (Exception ex)
            {
                _defaultTraceListener.WriteLine("Exception: " + System.Reflection.MethodBase.GetCurrentMethod().Name + " " + ex.ToString());
            }
            finally
            {
                Interlocked.Decrement(ref _zipLauncherCounter);
                _defaultTraceListener.WriteLine("Exit: " + System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Runs on the thread started by NeedForCompression. It clears stale temp zips, sorts the
        /// given files oldest first, zips them into a Temp_ archive and renames it to the final
        /// name. Then it deletes the files the zip helper reports and trims zips to the newest
        /// _numberMaxCompressed. A failure in the zip, rename or delete step logs and returns,
        /// skipping the later steps, so a failed rename leaves the source logs in place.
        /// </summary>
        public void StartCompression(FileInfo[] files)
        {
            int localNumberOfCompRunners = Interlocked.Increment(ref _zipRunnerCounter);
            try
            {
                if (localNumberOfCompRunners == 1)
                {
                    // Stays the whole pattern only when "_*" sits at index 0, which happens for an
                    // empty base name.
                    string fileName = FileSearchPattern;
                    // Takes the text before the "_*" wildcard as the name prefix, e.g.
                    // "sync_*.log" gives "sync"; a base name with its own underscore is kept
                    // whole.
                    int wildCardFileName = FileSearchPattern.LastIndexOf("_*", StringComparison.Ordinal);
                    if (wildCardFileName > 0)
                    {
                        fileName = FileSearchPattern.Substring(0, wildCardFileName);
                    }

                    List<FileInfo> compressedFiles;
                    string dateString;
                    string tempFileName;

                    try
                    {
                        var dir = new DirectoryInfo(LogPath);
                        // The pattern is e.g. "Temp_sync*.zip". The loop stops one short of the
                        // end, so the last entry in the returned array is kept.
                        FileInfo[] fileInfo = dir.GetFiles("Temp_" + fileName + "*.zip");
                        for (var i = 0; i < fileInfo.Length - 1; i++)
                        {
                            fileInfo[i].Delete();
                        }
                    }
                    catch (Exception ex)
                    {
                        _defaultTraceListener.WriteLine("Exception: It could not check for temporary zip files due to: \n" + System.Reflection.MethodBase.GetCurrentMethod().Name + " " + ex.ToString());
                    }

                    // Sorts the caller's array in place by creation time, oldest first.
                    Array.Sort(files, delegate(FileInfo file1, FileInfo file2) { return file1.CreationTime.CompareTo(file2.CreationTime); });
                    // The same stamp names both the temp archive and the final zip, so the rename
                    // target matches the archive just written.
                    dateString = string.Format("{0:yyyy-MM-dd}_{0:HH-mm-ss}", DateTime.Now);
                    tempFileName = string.Format("Temp_{0}_{1}.zip", fileName, dateString);

                    try
                    {
                        // While being written, the archive carries the Temp_ prefix, so it does
                        // not match FileSearchZipPattern and cannot be counted or pruned yet.
                        compressedFiles = ZipPackagingHelper.ZipCompressLogs(files, LogPath, tempFileName);
                    }
                    catch (Exception ex)
                    {
                        _defaultTraceListener.WriteLine("Exception: " + System.Reflection.MethodBase.GetCurrentMethod().Name + " " + ex.ToString());
                        return;
                    }

                    try
                    {
                        string zipFileName = fileName + "_" + dateString + ".zip";
                        // File.Move throws if the target exists, e.g. after two passes in the same
                        // second. The catch below then returns, leaving the temp archive and the
                        // logs in place.
                        System.IO.File.Move(Path.Combine(LogPath, tempFileName), Path.Combine(LogPath, zipFileName));

                        try
                        {
                            // Deletes only the files the helper reports as compressed, which need
                            // not be every file passed in.
                            foreach (var item in compressedFiles)
                            {
                                item.Delete();
                            }
                        }
                        catch (Exception ex)
                        {
                            _defaultTraceListener.WriteLine("Exception: " + System.Reflection.MethodBase.GetCurrentMethod().Name + " " + ex.ToString());
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        _defaultTraceListener.WriteLine("Exception: " + System.Reflection.MethodBase.GetCurrentMethod().Name + " " + ex.ToString());
                        return;
                    }

                    try
                    {
                        var logDirectory = new DirectoryInfo(LogPath);
                        FileInfo[] zipFiles = logDirectory.GetFiles(FileSearchZipPattern);
                        // For example, with a limit of 3 and 5 zips, the two oldest by creation
                        // time are deleted.
                        if (zipFiles.Length > _numberMaxCompressed)
                        {
                            Array.Sort(zipFiles, delegate(FileInfo file1, FileInfo file2) { return file1.CreationTime.CompareTo(file2.CreationTime); });
                            try
                            {
                                int count = zipFiles.Length - (int)_numberMaxCompressed;
                                for (int x = 0; x < count; x++)
                                {
                                    zipFiles[x].Delete();
                                }
                            }
                            catch (Exception ex)
                            {
                                _defaultTraceListener.WriteLine("Exception: " + System.Reflection.MethodBase.GetCurrentMethod().Name + " " + ex.ToString());
                            }
                        }
                    }
                    catch (Exception ex2)
                    {
                        _defaultTraceListener.WriteLine("Exception: " + System.Reflection.MethodBase.GetCurrentMethod().Name + " " + ex2.ToString());
                        return;
                    }
                    return;
                }
            }
            finally
            {
                // Runs on every path, including the early returns, so the runner counter is always
                // released.
                _defaultTraceListener.WriteLine("Exit: " + System.Reflection.MethodBase.GetCurrentMethod().Name);
                Interlocked.Decrement(ref _zipRunnerCounter);
            }

        }

        /// <summary>
        /// Reporting false makes System.Diagnostics.Trace serialize its calls into this listener.
        /// </summary>
        public override bool IsThreadSafe { get { return false; } }

        /// <summary>
        /// The category "Trace" has no trailing digit, so these messages get level 0 and always
        /// pass the filter.
        /// </summary>
        public override void WriteLine(string message)
        {
            WriteLine(message, "Trace");
        }

        /// <summary>
        /// The level is the category's last character when it is a digit, otherwise 0. For example,
        /// "Sync3" gives 3 and "Error" gives 0. The rollover check runs before writing, so the line
        /// goes into the new file. Each line is flushed at once, and any exception is swallowed.
        /// </summary>
        public override void WriteLine(string message, string category)
        {
            try
            {
                if (_logFileWriter != null)
                {
                    if (string.IsNullOrEmpty(category))
                    {
                        category = DefaultCategory;
                    }

                    int level = 0;
                    var c = category[category.Length - 1];
                    if (char.IsDigit(c))
                    {
                        level = c - '0';
                    }

                    if (level <= _maxLevel)
                    {
                        var numberOfWrites = Interlocked.Increment(ref _numberOfWrites);
                        RotateLogFileIfNecessary(numberOfWrites);
                        // Formats the thread id as hex padded to four characters, then a
                        // millisecond timestamp, then the category right-aligned to eight
                        // characters, then the message.
                        _logFileWriter.WriteLine("[{0,4:x}] {1,18} {2,8}: {3}", Thread.CurrentThread.ManagedThreadId, DateTime.Now.ToString("MM/dd HH:mm:ss:fff"), category, message);
                        _logFileWriter.Flush();
                    }
                }
            }
            catch
            {
                // It is nice to have tracing, but it is not critical deal with it.
            }
        }



        /// <summary>
        /// Unlike the other writers, this overload applies no level filter, but it still counts
        /// toward rollover.
        /// </summary>
        public override void Write(string message)
        {
            try
            {
                if (_logFileWriter != null)
                {
                    var numberOfWrites = Interlocked.Increment(ref _numberOfWrites);
                    RotateLogFileIfNecessary(numberOfWrites);
                    _logFileWriter.Write(message);
                    _logFileWriter.Flush();
                }
            }
            catch
            {
                // It is nice to have tracing, but it is not critical deal with it.
            }
        }

        /// <summary>
        /// Uses the same trailing-digit level rule as WriteLine. The text is "category:" plus a tab
        /// and the message, with no line break added.
        /// </summary>
        public override void Write(string message, string category)
        {
            try
            {
                if (_logFileWriter != null)
                {
                    int level = 0;
                    var c = category[category.Length - 1];
                    if (char.IsDigit(c))
                    {
                        level = c - '0';
                    }

                    if (level <= _maxLevel)
                    {
                        var numberOfWrites = Interlocked.Increment(ref _numberOfWrites);
                        RotateLogFileIfNecessary(numberOfWrites);
                        _logFileWriter.Write(category + ":\t" + message);
                        _logFileWriter.Flush();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Integer division truncates, so a 1.9 MB file reports 1. With a 1 MB limit, rollover
        /// therefore starts only once a full megabyte is written.
        /// </summary>
        public int GetFileSizeInMB()
        {
            return (int)(_logFile.Length / (1024 * 1024));
        }

        #region IDisposable Members
        private bool disposed;

        /// <summary>
        /// Closes both the current and the previous pairs, each writer before its stream so
        /// buffered text is flushed into it. The disposed flag turns repeat calls into no-ops.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (!disposed)
            {
                if (disposing)
                {
                    if (_logFileWriter != null) { _logFileWriter.Dispose(); }
                    if (_logFile != null) { _logFile.Dispose(); }
                    if (_logFileWriterPrev != null) { _logFileWriterPrev.Dispose(); }
                    if (_logFilePrev != null) { _logFilePrev.Dispose(); }
                }
                disposed = true;
            }
        }
        #endregion IDisposable Members
    }
}
