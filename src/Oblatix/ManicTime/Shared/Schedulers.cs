using System.Reactive.Concurrency;

namespace Oblatix.ManicTime.Shared;

public static class Schedulers
{
    /// <summary>
    /// Rx's shared thread-pool scheduler.
    /// </summary>
    public static IScheduler TaskPool => TaskPoolScheduler.Default;
}
