/*
 * Adds retry and timeout behaviour to tasks. Each public overload passes the work to an internal
 * helper, which returns the finished inner Task. The overload then awaits that Task again to take
 * its result or rethrow its fault, and the generic overloads cast it back to Task<T>.
 */
using System;
using System.Threading.Tasks;

namespace Obrotro.MeldaRix.GarsaVan.ENS
{
    static class TaskExtensions
    {
        public static async Task<T> WithRetry<T>(this Func<Task<T>> ft, int retries)
        {
            return await (Task<T>)await WithRetryInternal(ft, retries);
        }

        public static async Task WithRetry(this Func<Task> ft, int retries)
        {
            await await WithRetryInternal(ft, retries);
        }

        static async Task<Task> WithRetryInternal(Func<Task> ft, int retries)
        {
            // With retries = 3, the filter swallows failures on attempts 1 and 2, and a failure on
            // attempt 3 propagates to the caller.
            for (int attempt = 1; attempt <= retries; attempt++)
            {
                try
                {
                    var t = ft.Invoke();
                    await t;
                    return t;
                }
                catch when (attempt < retries)
                {
                }
            }

            // Reached only when retries is zero or less.
            throw new Exception("Unreachable");
        }

        public static async Task<T> WithTimeout<T>(this Task<T> task, TimeSpan timeout)
        {
            return await (Task<T>)await WithTimeoutInternal(task, timeout);
        }

        public static async Task WithTimeout(this Task task, TimeSpan timeout)
        {
            await await WithTimeoutInternal(task, timeout);
        }

        static async Task<Task> WithTimeoutInternal(Task task, TimeSpan timeout)
        {
            var timeoutTask = Task.Delay(timeout);
            // On timeout the task is not cancelled and keeps running.
            var completedFirst = await Task.WhenAny(timeoutTask, task);

            if (completedFirst == timeoutTask)
            {
                throw new TimeoutException($"Task did not complete after {timeout}");
            }

            return task;
        }
    }
}
