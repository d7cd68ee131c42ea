/*
 * Lets callers await a value that may be set later. One lock guards the value, the flag and the
 * pending waiters, and each read of Value made before Set gets a task that the next Set completes.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JalvaRa.Utils
{
    public class AwaitableValue<T>
    {
        private readonly object _valueLock = new();
        private readonly List<TaskCompletionSource<T>> _waitingForValue = new();
        private T _value;
        internal bool HasValue { get; set; }

        public Task<T> Value
        {
            get
            {
                lock (_valueLock)
                {
                    if (HasValue)
                        return Task.FromResult(_value);

                    // Each early read adds its own waiter; two reads followed by Set(5) complete
                    // both tasks with 5.
                    var waiter = new TaskCompletionSource<T>();
                    _waitingForValue.Add(waiter);

                    return waiter.Task;
                }
            }
        }

        public T ImmediateValue
        {
            get
            {
                lock (_valueLock)
                {
                    // Does not wait: it returns default(T) while unset, so unset cannot be told
                    // apart from a value set to the default.
                    return _value;
                }
            }
        }

        public void Set(T value)
        {
            lock (_valueLock)
            {
                _value = value;
                HasValue = true;
                // SetResult may run awaiting continuations inline on this thread before Clear
                // runs.
                foreach (var waiter in _waitingForValue) waiter.SetResult(value);

                _waitingForValue.Clear();
            }
        }

        public void Unset()
        {
            lock (_valueLock)
            {
                _value = default;
                // Tasks already handed out keep their result; only later reads of Value wait for
                // the next Set.
                HasValue = false;
            }
        }
    }
}
