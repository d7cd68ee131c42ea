using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace JalvaRa.Diagnostics
{
    /// <summary>
    /// Traces one call of a method: Enter writes the entry, Log/Error/Except write what happens in
    /// between, Exit writes the exit. Every line goes to System.Diagnostics.Trace with the category
    /// "Trace" followed by the level digit, so FileTraceListener (set up by ConfigureTrace) and any
    /// other listener receive it. Lines above MaxLevel are not written.
    /// </summary>
    public class FunctionTrace : IDisposable
    {
        private static FileTraceListener _fileListener;

        private readonly string _name;
        private readonly FunctionTraceLevel _level;
        private bool _exited;

        /// <summary>
        /// The most detailed level written; General until ConfigureTrace sets it.
        /// </summary>
        public static FunctionTraceLevel MaxLevel { get; private set; } = FunctionTraceLevel.General;

        private FunctionTrace(MethodBase methodBase, FunctionTraceLevel level)
        {
            _name = methodBase == null ? "?" : (methodBase.DeclaringType != null ? methodBase.DeclaringType.Name + "." : "") + methodBase.Name;
            _level = level;
        }

        /// <summary>
        /// Writes the trace to a rotating log file "fileName_yyyy-MM-dd_HH-mm-ss.log" in path (a
        /// default folder when empty), replacing the file of an earlier call.
        /// </summary>
        public static void ConfigureTrace(FunctionTraceLevel level, string path, string fileName, AssemblyName assemblyName,
            uint maxLogFileSizeMb, int maxNumOfLogsRetained, int maxNumOfZipLogs = 0, TraceListener additionalListener = null)
        {
            MaxLevel = level;
            var listener = new FileTraceListener(path, fileName, (uint)level, maxLogFileSizeMb, maxNumOfLogsRetained, maxNumOfZipLogs);
            if (_fileListener != null)
            {
                Trace.Listeners.Remove(_fileListener);
                _fileListener.Dispose();
            }

            _fileListener = listener;
            Trace.Listeners.Add(listener);
            if (additionalListener != null)
            {
                Trace.Listeners.Add(additionalListener);
            }

            Write(FunctionTraceLevel.Off, "Trace started: {0} {1}, level {2}", assemblyName?.Name, assemblyName?.Version, level);
            listener.CleanupLogs();
        }

        public static FunctionTrace Enter(MethodBase methodBase = null, FunctionTraceLevel level = FunctionTraceLevel.Entry, params object[] keyItems)
        {
            var trace = new FunctionTrace(methodBase ?? new StackFrame(1).GetMethod(), level);
            trace.Log(level, "Entry" + (keyItems != null && keyItems.Length > 0 ? ": " + FormatItems(keyItems) : ""));
            return trace;
        }

        public void Exit()
        {
            _exited = true;
            Log(_level, "Exit");
        }

        public void Exit(string format, params object[] args)
        {
            _exited = true;
            Log(_level, "Exit: " + Format(format, args));
        }

        public void Log(string format, params object[] args)
        {
            Log(_level, format, args);
        }

        public void Log(FunctionTraceLevel level, string format, params object[] args)
        {
            Write(level, "{0}: {1}", _name, Format(format, args));
        }

        public void Error(string format, params object[] args)
        {
            Log(FunctionTraceLevel.Error, "Error: " + Format(format, args));
        }

        public void Except(Exception exception)
        {
            Log(FunctionTraceLevel.Error, "Exception: {0}", exception);
        }

        /// <summary>
        /// Logs the message with its arguments hidden, for values that must not reach a log.
        /// </summary>
        public void Private(string format, params object[] args)
        {
            Log(_level, format, (args ?? new object[0]).Select(a => (object)"<private>").ToArray());
        }

        public void Dispose()
        {
            if (!_exited)
            {
                Exit();
            }
        }

        private static void Write(FunctionTraceLevel level, string format, params object[] args)
        {
            if (level <= MaxLevel)
            {
                Trace.WriteLine(Format(format, args), "Trace" + (int)level);
            }
        }

        private static string FormatItems(object[] items)
        {
            var format = items[0] as string;
            return format != null && items.Length > 1 ? Format(format, items.Skip(1).ToArray()) : string.Join(", ", items);
        }

        private static string Format(string format, object[] args)
        {
            if (args == null || args.Length == 0)
            {
                return format;
            }

            try
            {
                return string.Format(CultureInfo.InvariantCulture, format, args);
            }
            catch (FormatException)
            {
                return format + " " + string.Join(", ", args);
            }
        }
    }
}
