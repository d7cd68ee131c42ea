/*
 * Limits on a queue's stored values and on its waiters, each paired with an action for when it is
 * exceeded. Values can be dropped newest or oldest, or an exception thrown, and waiters are thrown
 * at newest or oldest.
 */
namespace Obrotro.MeldaRix.GarsaVan.Utils.Queue
{
    struct BoundedQueueConfig
    {
        public int MaxValueCount;
        public MaxValueBoundExceededAction MaxValueCountExceededAction;
        public int MaxWaiterCount;
        public MaxWaiterBoundExceededAction MaxWaiterCountExceededAction;

        public enum MaxValueBoundExceededAction
        {
            DropNewest,
            DropOldest,
            Throw
        }

        public enum MaxWaiterBoundExceededAction
        {
            ThrowNewest,
            ThrowOldest
        }
    }
}
