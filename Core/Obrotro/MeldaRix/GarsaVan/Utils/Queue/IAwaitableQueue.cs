/*
 * Disposable queue whose Dequeue returns a Task that completes with a value.
 */
using System;
using System.Threading.Tasks;

namespace Obrotro.MeldaRix.GarsaVan.Utils.Queue
{
    interface IAwaitableQueue<T> : IDisposable
    {
        void Enqueue(T value);
        Task<T> Dequeue();
    }
}
