using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>
/// Times named scopes and keeps, per name, how often each ran and for how long in all.
/// </summary>
public static class Profiler
{
    private static readonly ConcurrentDictionary<string, (int Count, TimeSpan Total)> s_totals = new();

    /// <summary>
    /// Timing starts here and is recorded on Dispose; a scope never disposed is never counted.
    /// </summary>
    public static IDisposable Task(string name, string details = null) => new Scope(name, Stopwatch.StartNew());

    public static IDisposable NewTask(string name) => Task(name);

    /// <summary>
    /// Sorted by name, milliseconds rounded: "  Load: 3 x, 120 ms".
    /// </summary>
    internal static string Summary() => string.Join(Environment.NewLine,
        s_totals.OrderBy(a => a.Key).Select(a => $"  {a.Key}: {a.Value.Count} x, {a.Value.Total.TotalMilliseconds:0} ms"));

    private sealed class Scope : IDisposable
    {
        private readonly string _name;
        private readonly Stopwatch _stopwatch;

        public Scope(string name, Stopwatch stopwatch)
        {
            _name = name;
            _stopwatch = stopwatch;
        }

        /// <summary>
        /// Under contention AddOrUpdate may run the update more than once, but only one result is
        /// stored, so counts stay exact.
        /// </summary>
        public void Dispose() => s_totals.AddOrUpdate(_name, (1, _stopwatch.Elapsed), (_, v) => (v.Count + 1, v.Total + _stopwatch.Elapsed));
    }
}

public static class ProfilerController
{
    /// <summary>
    /// Writes the profiler summary to the log.
    /// </summary>
    public static void Stop(Func<TimeSpan> getAppTime)
    {
        // "hh" is the hours part only: 1 day 2 hours prints as "02:00:00".
        ApplicationLog.WriteInfo(new StringBuilder("Profiler summary, application time ").Append(getAppTime().ToString(@"hh\:mm\:ss"))
            .AppendLine(":").Append(Profiler.Summary()).ToString());
    }
}
