/*
 * Wraps a Queue<T> so Enqueue and TryDequeue each run under a lock on the inner queue, letting
 * producer threads add items while another thread removes them.
 */
using System.Collections.Generic;

namespace BrisaTec.Util
{
    internal class ConcurrentQueue<T>
    {
        private readonly Queue<T> queue = new Queue<T>();

        public int Count
        {
            get
            {
                return queue.Count;
            }
        }

        public void Enqueue(T item)
        {
            lock (queue)
            {
                queue.Enqueue(item);
            }
        }

        /// <summary>
        /// Returns false and a default item when the queue is empty.
        /// </summary>
        public bool TryDequeue(out T item)
        {
            bool isSuccess = false;
            item = default(T);

            lock (queue)
            {
                if (queue.Count > 0)
                {
                    item = queue.Dequeue();
                    isSuccess = true;
                }
            }

            return isSuccess;
        }
    }
}
