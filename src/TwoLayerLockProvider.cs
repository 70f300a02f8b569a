/*
 * Hands out reader-writer locks keyed by a pair of keys, caching each lock in a nested dictionary
 * with the time it was last handed out. Every request takes one monitor, then prunes the cache if
 * it is over its size limit, then finds or creates the entry for the pair and refreshes its time.
 * Pruning keeps entries handed out in the last ten seconds and entries whose write lock cannot be
 * taken at once.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;

using Welronix.Runtime.Concurrency.Spec;

namespace Welronix.Runtime.Concurrency
{
    public class TwoLayerLockProvider<KFIRST, KSECOND> : ITwoLayerRWLockProvider<KFIRST, KSECOND>
    {
        /// <summary>
        /// Wraps one ReaderWriterLockSlim; Dispose releases it through the overridable
        /// DisposeResource.
        /// </summary>
        public class Entity : IDisposable
        {
            public ReaderWriterLockSlim EntityMutex { get; private set; }
            public Entity()
            {
                EntityMutex = new ReaderWriterLockSlim();
            }

            protected virtual void DisposeResource()
            {
                EntityMutex.Dispose();
            }

            public void Dispose()
            {
                DisposeResource();
            }
        }

        private readonly object _repositoryMutex;
        /// <summary>
        /// The inner map pairs each entity with the UTC time it was last handed out; the inner
        /// dictionaries are plain Dictionary and are read and changed under _repositoryMutex.
        /// </summary>
        private readonly IDictionary<KFIRST, Dictionary<KSECOND, Tuple<Entity, DateTime>>> _repository;
        /// <summary>
        /// Limit on the total count of inner entries, not on first keys; it defaults to 100.
        /// </summary>
        private readonly int _maxLockCacheSize;

        public TwoLayerLockProvider(int size=100)
        {
            _maxLockCacheSize = size;
            _repositoryMutex = new object();
            _repository = new ConcurrentDictionary<KFIRST, Dictionary<KSECOND, Tuple<Entity, DateTime>>>();
        }

        /// <summary>
        /// Sums the inner counts, so first key A with 3 entries and B with 2 gives 5.
        /// </summary>
        private int EntryCount()
        {
            int count = 0;
            foreach (var kvp in _repository)
            {
                count += kvp.Value.Count;
            }
            return count;
        }

        /// <summary>
        /// Prunes only when the count exceeds the limit: with size 100, 101 entries prune and 100
        /// do not. Keys are gathered first and removed afterwards because a collection cannot
        /// change while it is enumerated.
        /// </summary>
        private void GarbageCollector()
        {
            if (EntryCount() <= _maxLockCacheSize)
            {
                return;
            }
            DateTime threshold = DateTime.UtcNow;
            TimeSpan offset = new TimeSpan(0, 0, 10);
            var toBeRemoved = new List<KFIRST>();

            foreach (var kvp in _repository)
            {
                var toBeRemoved2 = new List<KSECOND>();

                foreach (var kvp2 in kvp.Value)
                {
                    var mutex = kvp2.Value.Item1.EntityMutex;
                    // IsReadLockHeld, IsWriteLockHeld and IsUpgradeableReadLockHeld report only on
                    // the calling thread, which could not take the write lock while holding the
                    // first two and would take it by upgrading the third. An entry is dropped when
                    // it was last handed out more than ten seconds ago and no thread holds it, that
                    // is when its write lock can be taken at once.
                    if ( ! mutex.IsReadLockHeld 
                        && !mutex.IsWriteLockHeld
                        && !mutex.IsUpgradeableReadLockHeld
                        && threshold - kvp2.Value.Item2 > offset
                        && mutex.TryEnterWriteLock(0)
                        )
                    {
                        // The write lock is released at once; taking it only shows that no thread
                        // holds the lock.
                        mutex.ExitWriteLock();
                        toBeRemoved2.Add(kvp2.Key);
                    }
                }
                foreach (var k in toBeRemoved2)
                {
                    kvp.Value.Remove(k);
                }
                // A first key with no entries left is dropped too, so the outer map shrinks as
                // well.
                if (kvp.Value.Count == 0)
                {
                    toBeRemoved.Add(kvp.Key);
                }
            }
            foreach (var key in toBeRemoved)
            {
                _repository.Remove(key);
            }
        }

        /// <summary>
        /// Pruning runs before the lookup, so an entry older than ten seconds that no thread holds
        /// may be removed and then replaced by a new Entity with a different lock.
        /// </summary>
        private ReaderWriterLockSlim GetOrCreateRWLockerInternal(KFIRST first, KSECOND second)
        {
            lock(_repositoryMutex)
            {
                GarbageCollector();

                Dictionary<KSECOND, Tuple<Entity, DateTime>> secondRepository;
                if (! _repository.TryGetValue(first, out secondRepository))
                {
                    secondRepository = new Dictionary<KSECOND, Tuple<Entity, DateTime>>();
                    _repository[first] = secondRepository;
                    secondRepository[second] = Tuple.Create(new Entity(), DateTime.UtcNow);
                }
                else 
                {
                    Tuple<Entity, DateTime> item;
                    if (! secondRepository.TryGetValue(second, out item))
                    {
                        secondRepository[second] = Tuple.Create(new Entity(), DateTime.UtcNow);
                    }
                    else
                    {
                        // A Tuple cannot be changed, so a new one keeps the same entity with the
                        // current time, which protects it from pruning for ten more seconds.
                        secondRepository[second] = Tuple.Create(item.Item1, DateTime.UtcNow);
                    }
                }
                // The lock is returned without being taken; the caller acquires it after the
                // monitor is released.
                return secondRepository[second].Item1.EntityMutex;
            }
        }

        public ReaderWriterLockSlim GetOrCreateRWLocker(KFIRST first, KSECOND second)
        {
            return GetOrCreateRWLockerInternal(first, second);
        }
    }
}
