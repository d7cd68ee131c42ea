/*
 * Small task and formatting helpers: logging a task's failure through a trace, wrapping a value in
 * an already completed task, and formatting a byte count with a 1024-based unit.
 */
using JalvaRa.Diagnostics;
using System;
using System.Linq;
using System.Threading.Tasks;
using Obrotro.MeldaRix.GarsaVan.Utils;

namespace Obrotro.MeldaRix.GarsaVan.FileTransfer
{
    internal static class TaskExtensions
    {
        /// <summary>
        /// On Mono nothing is attached. Elsewhere, a continuation that runs only if the task faults
        /// reads its exception and passes it to the trace, and a null trace skips the logging.
        /// </summary>
        public static void IgnoreExceptions(this Task t, FunctionTrace trace)
        {
            if (!SFSUtils.IsMono)
            {
                t.ContinueWith
                (
                    task =>
                    {
                        // this is totally unnecessary as the future leak the exception eventually, however it silences the debug-time warning
                        if (trace != null)
                            trace.Except(task.Exception);
                    },
                    TaskContinuationOptions.OnlyOnFaulted
                );
            }
        }

        public static Task<T> FromResult<T>(this T result)
        {
            TaskCompletionSource<T> tcs = new TaskCompletionSource<T>();
            tcs.SetResult(result);
            return tcs.Task;
        }

        private static String[] FileSizeSuffixes = { "bytes", "KB", "MB", "GB" };

        public static String ToFileSizeString(this Int64 size)
        {
            // The cast truncates, so exp is the largest power of 1024 not above size: 1536 gives
            // exp 1 and "1.50 KB". Sizes of 1024^4 or more get exp 4 and fall back to the raw
            // count in bytes.
            int exp = (int)Math.Log(size, 1024);
            if (exp >= 0 && exp < FileSizeSuffixes.Length)
            {
                return String.Format("{0} {1}", (size / Math.Pow(1024, exp)).ToString("F"), FileSizeSuffixes[exp]);
            }
            else
            {
                return String.Format("{0} {1}", size, FileSizeSuffixes[0]);
            }
        }
    }
}
