/*
 * xUnit tests for TwoLayerLockProvider. The first checks that each key pair maps to its own lock,
 * and that holding one pair's write lock blocks only that pair on another thread. The second
 * checks that idle locks are replaced only once the entry count passes the constructor's limit,
 * while held or recently used locks survive. The third checks that a disposed entity's mutex
 * refuses entry.
 */
using System;
using System.Threading;
using Xunit;

namespace Welronix.Runtime.Concurrency.Tests
{
    public class TwoLayerLockProviderTests
    {
        /// <summary>
        /// Probes from a fresh thread, since a ReaderWriterLockSlim with the default recursion
        /// policy throws when the thread holding its write lock tries to enter again; the zero
        /// timeout makes the attempt return at once.
        /// </summary>
        private static bool TryEnterOnOtherThread(ReaderWriterLockSlim mutex)
        {
            bool entered = false;
            var thread = new Thread(() =>
            {
                entered = mutex.TryEnterWriteLock(0);
                if (entered)
                {
                    mutex.ExitWriteLock();
                }
            });
            thread.Start();
            // Joining before returning the flag ensures the probe thread has finished writing it.
            thread.Join();
            return entered;
        }

        [Fact]
        public void GivesOneLockPerPair()
        {
            var provider = new TwoLayerLockProvider<int, string>();
            var mutex = provider.GetOrCreateRWLocker(1, "a");

            Assert.Same(mutex, provider.GetOrCreateRWLocker(1, "a"));
            Assert.NotSame(mutex, provider.GetOrCreateRWLocker(2, "a"));
            Assert.NotSame(mutex, provider.GetOrCreateRWLocker(1, "b"));

            mutex.EnterWriteLock();
            try
            {
                // The same pair yields the held instance, so the probe fails; a different pair's
                // lock is independent and can be entered.
                Assert.False(TryEnterOnOtherThread(provider.GetOrCreateRWLocker(1, "a")));
                Assert.True(TryEnterOnOtherThread(provider.GetOrCreateRWLocker(1, "b")));
            }
            finally
            {
                mutex.ExitWriteLock();
            }
        }

        [Fact]
        public void SweepsIdleLocksOnlyPastTheLimit()
        {
            var provider = new TwoLayerLockProvider<int, string>(5);
            var idleAtLimit = provider.GetOrCreateRWLocker(1, "a");
            var idle = provider.GetOrCreateRWLocker(1, "b");
            var held = provider.GetOrCreateRWLocker(2, "c");
            var upgradeable = provider.GetOrCreateRWLocker(2, "f");
            var heldElsewhere = provider.GetOrCreateRWLocker(4, "e");
            var entered = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            // Keeps the write lock on another thread until release is set, so the provider sees a
            // lock owned by a thread other than the caller.
            var owner = new Thread(() =>
            {
                heldElsewhere.EnterWriteLock();
                entered.Set();
                release.Wait();
                heldElsewhere.ExitWriteLock();
            });
            owner.Start();
            entered.Wait();
            held.EnterWriteLock();
            upgradeable.EnterUpgradeableReadLock();
            try
            {
                // Lets the five locks age before the lookups below; the test relies on this pause
                // to make untouched locks count as idle.
                Thread.Sleep(TimeSpan.FromSeconds(10.5));

                // 5 entries: no sweep, so the idle lock is handed out again and refreshed.
                Assert.Same(idleAtLimit, provider.GetOrCreateRWLocker(1, "a"));
                // This sixth pair takes the count past the limit of 5 passed to the constructor.
                var recent = provider.GetOrCreateRWLocker(3, "d");

                // 6 entries: the idle lock is dropped; those held by this or another thread and
                // the recent ones stay.
                Assert.NotSame(idle, provider.GetOrCreateRWLocker(1, "b"));
                // Write, upgradeable and other-thread ownership each keep a lock, and (1,"a") and
                // (3,"d") were used after the pause, so only (1,"b") is expected to be replaced.
                Assert.Same(held, provider.GetOrCreateRWLocker(2, "c"));
                Assert.Same(upgradeable, provider.GetOrCreateRWLocker(2, "f"));
                Assert.Same(heldElsewhere, provider.GetOrCreateRWLocker(4, "e"));
                Assert.Same(idleAtLimit, provider.GetOrCreateRWLocker(1, "a"));
                Assert.Same(recent, provider.GetOrCreateRWLocker(3, "d"));
            }
            finally
            {
                // Releases both locks and lets the owner thread exit, so no lock stays held past
                // the test.
                upgradeable.ExitUpgradeableReadLock();
                held.ExitWriteLock();
                release.Set();
                owner.Join();
            }
        }

        [Fact]
        public void DisposedEntityRefusesItsMutex()
        {
            var entity = new TwoLayerLockProvider<int, string>.Entity();
            entity.Dispose();

            // The test expects disposing the entity to make its mutex reject entry with
            // ObjectDisposedException, as a disposed ReaderWriterLockSlim does.
            Assert.Throws<ObjectDisposedException>(() => entity.EntityMutex.EnterReadLock());
        }
    }
}
