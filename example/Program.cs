/*
 * Runs four tasks that each add their amount to a shared balance while holding the write lock the
 * provider hands out for the pair ("account", 7). It waits for all of them, then prints the
 * balance under a read lock taken from the same pair.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Welronix.Runtime.Concurrency.Spec;

namespace Welronix.Runtime.Concurrency.Example
{
    public static class Program
    {
        public static void Main()
        {
            ITwoLayerRWLockProvider<string, int> provider = new TwoLayerLockProvider<string, int>();
            int balance = 0;

            // Each task fetches the lock from the provider rather than keeping it.
            var tasks = Enumerable.Range(1, 4).Select(amount => Task.Run(() =>
            {
                var mutex = provider.GetOrCreateRWLocker("account", 7);
                mutex.EnterWriteLock();
                try
                {
                    // The updates are serialized only because every task gets the same lock
                    // instance for the pair; the printed total is 1+2+3+4 = 10.
                    balance += amount;
                }
                finally
                {
                    mutex.ExitWriteLock();
                }
            }));
            Task.WaitAll(tasks.ToArray());

            var reader = provider.GetOrCreateRWLocker("account", 7);
            reader.EnterReadLock();
            try
            {
                Console.WriteLine($"balance of account 7: {balance}");
            }
            finally
            {
                reader.ExitReadLock();
            }
        }
    }
}
