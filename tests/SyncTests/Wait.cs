using System;
using System.Diagnostics;
using System.Threading;

namespace SyncTests
{
    internal static class Wait
    {
        /// <summary>
        /// Polls the condition until it holds or the seconds have passed; tells whether it holds.
        /// </summary>
        public static bool Until(Func<bool> condition, int seconds)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed > TimeSpan.FromSeconds(seconds))
                {
                    return false;
                }

                Thread.Sleep(100);
            }

            return true;
        }
    }
}
