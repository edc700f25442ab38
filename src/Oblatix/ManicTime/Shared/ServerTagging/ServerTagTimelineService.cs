using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.ServerTagging;

/// <summary>
/// Each user's server tag timeline: its timeline of the schema "ServerTags".
/// </summary>
public class ServerTagTimelineService
{
    public const string SchemaName = "ServerTags";

    private readonly ITimelineService _timelineService;

    public ServerTagTimelineService(ITimelineService timelineService)
    {
        _timelineService = timelineService;
    }

    /// <summary>
    /// Loads all timelines and takes the first match; null when the user has none.
    /// </summary>
    public async Task<Timeline> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken) =>
        (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
        .FirstOrDefault(a => a.OwnerId == ownerId && a.SchemaName == SchemaName);
}
