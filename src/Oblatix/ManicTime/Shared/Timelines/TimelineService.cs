using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// A timeline's key; User is the user it belongs to, null for a timeline of no user.
/// </summary>
public record TimelineKey(int? User, string Key)
{
    public override string ToString() => Key;
}

/// <summary>
/// A tag on a timeline: the tag names given to a span of time.
/// </summary>
public record TimelineTag(DateTime StartTime, DateTime EndTime, string[] Tags);

public record Timeline(TimelineKey TimelineKey, int OwnerId, string SchemaName, TimelineTag[] Tags);

public interface ITimelineService
{
    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The timeline of the key, or null.
    /// </summary>
    Task<Timeline> GetTimelineAsync(string timelineKey);

    Task SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken);

    Task DeleteTimelineAsync(TimelineKey timelineKey, string reason, string details, CancellationToken cancellationToken);
}

/// <summary>
/// The timelines, with their tags, as documents "Timelines/{key}".
/// </summary>
public class TimelineService : ITimelineService
{
    private readonly DocumentDatabase _documentDatabase;
    private readonly ILogger<TimelineService> _logger;

    public TimelineService(DocumentDatabase documentDatabase, ILogger<TimelineService> logger)
    {
        _documentDatabase = documentDatabase;
        _logger = logger;
    }

    public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken) => _documentDatabase.GetAllAsync<Timeline>("Timelines/", cancellationToken);

    public Task<Timeline> GetTimelineAsync(string timelineKey) => _documentDatabase.GetAsync<Timeline>("Timelines/" + timelineKey);

    public Task SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken) =>
        _documentDatabase.SaveAsync("Timelines/" + timeline.TimelineKey.Key, timeline, cancellationToken);

    public async Task DeleteTimelineAsync(TimelineKey timelineKey, string reason, string details, CancellationToken cancellationToken)
    {
        await _documentDatabase.DeleteAsync("Timelines/" + timelineKey.Key, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Timeline {key} deleted: {reason} {details}", timelineKey.Key, reason, details);
    }
}
