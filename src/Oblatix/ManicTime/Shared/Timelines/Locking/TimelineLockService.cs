using Oblatix.ManicTime.Shared.AsyncHelpers;

namespace Oblatix.ManicTime.Shared.Timelines.Locking;

/// <summary>
/// One update lock per timeline.
/// </summary>
public class TimelineLockService
{
    private readonly AsyncLockWithKey _locks = new(false);

    /// <summary>
    /// Locks are keyed by Key, so timeline keys with equal Key share one lock.
    /// </summary>
    public Task<IDisposable> LockTimelineForUpdateAsync(TimelineKey timelineKey, TimeSpan timeout, CancellationToken cancellationToken) =>
        _locks.LockAsync(timelineKey.Key, timeout, cancellationToken);
}
