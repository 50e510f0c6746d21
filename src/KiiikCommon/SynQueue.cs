using System.Collections.Generic;
using System.Threading;

namespace KiiikCommon
{
    /// <summary>
    /// A queue whose reader blocks until an item is there.
    /// </summary>
    public class SynQueue<T>
    {
        private Queue<T> queue = new Queue<T>();

        /// <summary>
        /// Appends the item and wakes a waiting reader; with clearFirst the items still waiting
        /// are dropped before it.
        /// </summary>
        public void Enqueue(T item, bool clearFirst)
        {
            lock (queue)
            {
                if (clearFirst)
                {
                    queue.Clear();
                }
                queue.Enqueue(item);
                Monitor.Pulse(queue);
            }
        }

        /// <summary>
        /// Waits for an item and takes it.
        /// </summary>
        public T Dequeue()
        {
            lock (queue)
            {
                while (queue.Count == 0)
                {
                    Monitor.Wait(queue);
                }
                return queue.Dequeue();
            }
        }
    }
}
