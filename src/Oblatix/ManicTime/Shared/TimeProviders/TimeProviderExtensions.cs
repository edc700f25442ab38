namespace Oblatix.ManicTime.Shared.TimeProviders;

public static class TimeProviderExtensions
{
    /// <summary>
    /// The value is always the UTC clock; kind only relabels it, so Local gives UTC time marked
    /// local.
    /// </summary>
    public static DateTime GetUtcDateTimeNow(this TimeProvider timeProvider, DateTimeKind kind) =>
        DateTime.SpecifyKind(timeProvider.GetUtcNow().UtcDateTime, kind);
}
