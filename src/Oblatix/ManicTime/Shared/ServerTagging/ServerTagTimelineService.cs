using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.ServerTagging;

/// <summary>
/// Each user's server tag timeline: its timeline of the schema "ServerTags".
/// </summary>
public class ServerTagTimelineService(ITimelineService timelineService)
{
    public const string SchemaName = "ServerTags";

    public async Task<Timeline> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken) =>
        (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
        .FirstOrDefault(a => a.OwnerId == ownerId && a.SchemaName == SchemaName);
}
