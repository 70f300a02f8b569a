using System.Threading;

namespace Welronix.Runtime.Concurrency.Spec
{
    /// <summary>
    /// Hands out one ReaderWriterLockSlim per pair of keys.
    /// </summary>
    public interface ITwoLayerRWLockProvider<KFIRST, KSECOND>
    {
        ReaderWriterLockSlim GetOrCreateRWLocker(KFIRST first, KSECOND second);
    }
}
