using Obrotro.MeldaRix.GarsaVan.Events.Utilities.Interfaces;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

namespace Obrotro.MeldaRix.GarsaVan.Events.Services
{
    public class SyncTaskQueue
    {
        public BlockingCollection<Task> TaskQueue { get; } 
        public bool RunSubscriptionUntilEmpty { get; set; }

        public SyncTaskQueue()
        {
            TaskQueue = new BlockingCollection<Task>(new ConcurrentQueue<Task>());
        }

        /// <summary>
        ///  Starts taking and executing tasks in order.
        /// </summary>
        public void StartCoordinating()
        {
            // The loop runs for the life of the queue, so it gets a thread of its own rather than
            // holding a pool thread.
            Task.Factory.StartNew(() => HandleTasks(), TaskCreationOptions.LongRunning);
        }

        private void HandleTasks()
        {
            // Once adding is complete the loop stops, unless RunSubscriptionUntilEmpty is set, in
            // which case it first drains the tasks still queued.
            while (!TaskQueue.IsAddingCompleted || (RunSubscriptionUntilEmpty && TaskQueue.Count > 0))
            {
                // Take blocks while the queue is empty, and throws if adding completes during that
                // wait.
                Task nextTask = TaskQueue.Take();
                // Tasks must be unstarted when they are queued, since they are run here on the
                // loop thread, one at a time.
                nextTask.RunSynchronously();
            }
        }
    }
}
