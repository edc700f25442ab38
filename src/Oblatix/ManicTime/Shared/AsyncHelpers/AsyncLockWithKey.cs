using System.Collections.Concurrent;
using System.Reactive.Disposables;

namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// One asynchronous lock per key; with ignoreCase, keys that differ in letter case share a lock.
/// </summary>
public class AsyncLockWithKey
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks;

    public AsyncLockWithKey(bool ignoreCase)
    {
        _locks = new(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    }

    public Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken) => LockAsync(key, Timeout.InfiniteTimeSpan, cancellationToken);

    /// <summary>
    /// Waits for the key's lock at most the timeout given, then throws a TimeoutException.
    /// </summary>
    public async Task<IDisposable> LockAsync(string key, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var semaphore = _locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        if (!await semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
            throw new TimeoutException($"The lock of {key} was not free within {timeout}.");
        return Disposable.Create(() => semaphore.Release());
    }
}
