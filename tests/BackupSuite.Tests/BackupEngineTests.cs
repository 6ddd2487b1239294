/*
 * Exercises BackupItemQueue, a bounded queue whose Enqueue blocks while it is full and returns 0
 * or the queue's error code, and whose Dequeue blocks while it is empty. Each test starts a
 * blocking call on a worker task, checks with Ends that it is still waiting, then changes the
 * queue from the test thread and expects the call to finish.
 */
using System.Reflection;
using System.Threading.Tasks;
using BackupEngine;
using Xunit;

namespace BackupSuite.Tests
{
    public class BackupEngineTests
    {
        static FileQueueItem Item(string name) => new FileQueueItem { FullSrcName = name };

        /// <summary>
        /// Yields true when the task finishes within ms milliseconds. The task keeps running if it
        /// does not, which is why a later call can still await it.
        /// </summary>
        static async Task<bool> Ends(Task task, int ms) => await Task.WhenAny(task, Task.Delay(ms)) == task;

        [Fact]
        public async Task EnqueueWaitsWhileTheQueueIsFull()
        {
            var queue = new BackupItemQueue<FileQueueItem>(2);
            Assert.Equal(0, queue.Enqueue(Item("a")));
            Assert.Equal(0, queue.Enqueue(Item("b")));
            var third = Task.Run(() => queue.Enqueue(Item("c")));
            Assert.False(await Ends(third, 200));
            Assert.Equal(2, queue.Count);
            // Taking one item frees a slot, and that must wake the blocked writer so c lands
            // behind b.
            Assert.Equal("a", queue.Dequeue().FullSrcName);
            Assert.True(await Ends(third, 5000));
            Assert.Equal(0, await third);
            Assert.Equal("b", queue.Dequeue().FullSrcName);
            Assert.Equal("c", queue.Dequeue().FullSrcName);
        }

        [Fact]
        public async Task CompleteDrainsTheQueueThenEndsAWaitingReader()
        {
            var queue = new BackupItemQueue<FileQueueItem>(4);
            queue.Enqueue(Item("a"));
            queue.Complete = true;
            Assert.Equal("a", queue.Dequeue().FullSrcName);
            // With Complete set and nothing left, Dequeue returns at once with an item whose
            // FullSrcName is empty instead of blocking.
            Assert.Equal(string.Empty, queue.Dequeue().FullSrcName);

            queue.Complete = false;
            var reader = Task.Run(() => queue.Dequeue());
            Assert.False(await Ends(reader, 200));
            queue.Complete = true;
            Assert.True(await Ends(reader, 5000));
            Assert.Equal(string.Empty, (await reader).FullSrcName);
        }

        [Fact]
        public async Task AWaitingReaderGetsTheLastItemWhenCompleteFollowsItAtOnce()
        {
            var queue = new BackupItemQueue<FileQueueItem>(4);
            var reader = Task.Run(() => queue.Dequeue());
            Assert.False(await Ends(reader, 200));
            // Holding the queue's monitor makes the writer's last item and Complete land before
            // the woken reader runs again.
            lock (typeof(BackupItemQueue<FileQueueItem>).GetField("queue", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(queue))
            {
                queue.Enqueue(Item("last"));
                queue.Complete = true;
            }
            // The reader gets the real item, not the empty end marker, so a woken Dequeue looks
            // for items before it looks at Complete.
            Assert.True(await Ends(reader, 5000));
            Assert.Equal("last", (await reader).FullSrcName);
        }

        [Fact]
        public async Task ErrorReleasesABlockedWriterAndRefusesLaterItems()
        {
            var queue = new BackupItemQueue<FileQueueItem>(1);
            queue.Enqueue(Item("a"));
            var blocked = Task.Run(() => queue.Enqueue(Item("b")));
            Assert.False(await Ends(blocked, 200));
            queue.Error = 112;
            Assert.True(await Ends(blocked, 5000));
            // The blocked writer gets the error code instead of adding b, and c is refused the
            // same way, so only a stays queued.
            Assert.Equal(112, await blocked);
            Assert.Equal(112, queue.Enqueue(Item("c")));
            Assert.Equal(1, queue.Count);
        }
    }
}
