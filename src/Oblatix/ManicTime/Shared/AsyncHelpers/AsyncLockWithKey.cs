using System.Collections.Concurrent;

namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// One asynchronous lock per key; with ignoreCase, keys that differ in letter case share a lock.
/// </summary>
public class AsyncLockWithKey(bool ignoreCase)
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken)
    {
        var semaphore = _locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Releaser(semaphore);
    }

    private sealed class Releaser(SemaphoreSlim semaphore) : IDisposable
    {
        private SemaphoreSlim _semaphore = semaphore;

        public void Dispose() => Interlocked.Exchange(ref _semaphore, null)?.Release();
    }
}
