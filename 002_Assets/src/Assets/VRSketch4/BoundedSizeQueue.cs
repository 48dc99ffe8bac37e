using System;
using System.Collections.Generic;
using System.Threading;


namespace VRSketch4
{
    /* The queue of incoming commands, from the network thread to the main thread.  It holds at
     * most 'max_size' items: LockEnqueue() waits while it is full, so that a fast sender cannot
     * fill the memory; the main thread takes items without waiting.
     */
    public class BoundedSizeQueue<T>
    {
        readonly Queue<T> queue = new Queue<T>();
        readonly int max_size;

        public BoundedSizeQueue(int max_size)
        {
            this.max_size = max_size;
        }

        public void LockEnqueue(T item)
        {
            lock (queue)
            {
                // Holds at most max_size items; with max_size 0 or less, every enqueue waits
                // forever.
                while (queue.Count >= max_size)
                    Monitor.Wait(queue);
                queue.Enqueue(item);
            }
        }

        /* returns default(T) (null) if the queue is empty */
        public T LockNonBlockingDequeue()
        {
            lock (queue)
            {
                // A stored default(T) item comes out looking the same as an empty queue.
                if (queue.Count == 0)
                    return default(T);
                // Waiting senders only run once this lock is released, which is after the Dequeue,
                // so a slot is free.
                Monitor.PulseAll(queue);
                return queue.Dequeue();
            }
        }
    }
}
