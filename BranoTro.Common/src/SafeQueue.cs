using System.Collections.Generic;

namespace BranoTro.Common
{
    /// <summary>
    /// A first-in first-out queue whose operations lock, so producer and worker threads can share
    /// it. Dequeue on an empty queue returns default(T) instead of throwing.
    /// </summary>
    public class SafeQueue<T>
    {
        private readonly Queue<T> _queue = new Queue<T>();
        private readonly object _lock = new object();

        public int Count
        {
            get
            {
                lock (_lock)
                {
                    return _queue.Count;
                }
            }
        }

        public void Enqueue(T item)
        {
            lock (_lock)
            {
                _queue.Enqueue(item);
            }
        }

        public T Dequeue()
        {
            lock (_lock)
            {
                return _queue.Count > 0 ? _queue.Dequeue() : default(T);
            }
        }
    }
}
