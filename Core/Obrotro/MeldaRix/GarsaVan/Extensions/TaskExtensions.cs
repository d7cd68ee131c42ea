/*
 * Task helpers that log the fault of a task nobody awaits, wrap a plain value in an already
 * finished task, and discard a task.
 */
using JalvaRa.Diagnostics;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Obrotro.MeldaRix.GarsaVan.Extensions
{
    public static class TaskExtensions
    {
        public static void IgnoreExceptions(this Task t, FunctionTrace trace = null)
        {
            // The continuation runs only when t faults, and it does nothing if no trace was given.
            t.ContinueWith(task =>
            {
                if (trace != null)
                {
                    trace.Except(task.Exception);
                }
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        public static Task<T> FromResult<T>(this T result)
        {
            // The task is completed before it is returned, so awaiting it finishes at once with
            // the given value.
            var tcs = new TaskCompletionSource<T>();
            tcs.SetResult(result);
            return tcs.Task;
        }

        public static void Forget(this Task task)
        {
            task.ConfigureAwait(false);
        }
    }
}
