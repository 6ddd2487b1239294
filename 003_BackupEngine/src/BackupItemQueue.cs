/*
 * Bounded producer/consumer queue guarded by a single monitor on the inner Queue. Enqueue blocks
 * while the count is at the limit, and Dequeue blocks while the queue is empty, with each side
 * pulsing the other. Setting Complete lets a waiting or later Dequeue on an empty queue return a
 * FileQueueItem whose FullSrcName is empty. A nonzero Error makes Enqueue return that code instead
 * of waiting.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace BackupEngine
{
    public class BackupItemQueue<T>
    {
        private int mMaxSize;
        private readonly Queue<T> queue = new Queue<T>();
        private bool complete;
        private int error;

        public BackupItemQueue(int maxSize)
        {
            mMaxSize = maxSize;
        }

        public int QueueSize { get => mMaxSize; set => mMaxSize = value; }
        public int Enqueue(T item)
        {
            lock (queue)
            {
                if (Error != 0) return Error;
                // This is a loop rather than an if because PulseAll wakes every waiter, and
                // another producer may take the free slot first. A limit of 0 or less keeps every
                // call here until Error is set.
                while (queue.Count >= mMaxSize)
                {
                    Monitor.Wait(queue);
                    if (Error != 0) return Error;
                }
                queue.Enqueue(item);
                // Only the change from empty to one item wakes waiting consumers, since consumers
                // only wait while the queue is empty.
                if (queue.Count == 1) Monitor.PulseAll(queue);
            }
            return 0;
        }

        public T Dequeue()
        {
            lock (queue)
            {
                while (queue.Count == 0)
                {
                    // The empty-name item is the end-of-stream marker. ChangeType hands it back
                    // unchanged when T is FileQueueItem.
                    if (Complete) return (T) Convert.ChangeType(new FileQueueItem { FullSrcName = string.Empty }, typeof(T));
                    Monitor.PulseAll(queue);
                    Monitor.Wait(queue);
                    if (Complete && queue.Count == 0) return (T)Convert.ChangeType(new FileQueueItem { FullSrcName = string.Empty }, typeof(T));
                }

                try
                {
                    var res = queue.Dequeue();
                    // Wakes producers blocked on a full queue now that a slot is free.
                    Monitor.PulseAll(queue);
                    return res;
                }
                catch (Exception) { return (T)Convert.ChangeType(new FileQueueItem { FullSrcName = string.Empty }, typeof(T)); }
            }
        }

        public int Count => queue.Count;
        public bool Complete {
            get => complete;
            set
            {
                lock (queue)
                {
                    complete = value;
                    if (queue.Count == 0) Monitor.PulseAll(queue);
                }
            }
        }
        public int Error {
            get => error;
            set {
                lock (queue)
                {
                    error = value;
                    Monitor.PulseAll(queue);
                }
            }
        }
    }
}
