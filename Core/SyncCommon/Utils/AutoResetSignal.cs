using System.Collections.Generic;
using System.Threading.Tasks;

namespace SyncCommon.Utils
{
    /// <summary>
    /// Implementation of semantics similar to AutoResetEvent, but:
    ///  - Is Task based.
    ///  - Signals without active waiters are "saved".
    /// </summary>
    public class AutoResetSignal
    {
        private object _lock = new object();
        private Queue<TaskCompletionSource<int>> _waiters = new Queue<TaskCompletionSource<int>>();
        private bool _isSet = false;
        private Task _completed = Task.FromResult(0);

        /// <summary>
        /// Releases exactly one waiter in FIFO order, or stores one signal if none is waiting;
        /// repeated Sets with no waiter still store only one.
        /// </summary>
        public void Set()
        {
            TaskCompletionSource<int> waiterToUnblock = null;

            lock (_lock)
            {
                if (_waiters.Count > 0)
                {
                    waiterToUnblock = _waiters.Dequeue();
                }
                else
                {
                    _isSet = true;
                }
            }

            // Outside the lock because the tasks can continue as a result of this.
            if (waiterToUnblock != null)
            {
                // Completing on the thread pool keeps the caller from running the waiter's
                // continuation inline.
                Task.Run(() => waiterToUnblock.SetResult(0));
            }
        }

        /// <summary>
        /// Consumes a stored signal immediately, otherwise queues a waiter that the next Set
        /// completes.
        /// </summary>
        public Task Wait()
        {
            lock (_lock)
            {
                if (_isSet)
                {
                    _isSet = false;

                    // Nothing in this method modifies this task instance, so return it to save allocating a new task.
                    return _completed;
                }
                else
                {
                    var waiter = new TaskCompletionSource<int>();
                    _waiters.Enqueue(waiter);

                    return waiter.Task;
                }
            }                        
        }
    }
}
