/*
 * Merges a user's timeline into that user's server tag timeline and then deletes the source. It
 * looks up the source, finds the owner's server tag timeline, and refuses a missing target or a
 * merge of a timeline into itself. Each timeline is locked separately, first the target for the
 * import and then the source for the delete. Because the delete runs only after the import
 * finishes, a failed import leaves the source in place.
 */
using Autofac;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.ServerTagging;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

public class MyTimelinesControllerService
{
    private readonly Shared.Timelines.ITimelineService _timelineService;
    private readonly ServerTagTimelineService _serverTagTimelineService;
    private readonly TagImportService _tagImportService;
    private readonly TimelineLockService _timelineLockService;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public MyTimelinesControllerService(Shared.Timelines.ITimelineService timelineService, ServerTagTimelineService serverTagTimelineService, TagImportService tagImportService, TimelineLockService timelineLockService, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _timelineService = timelineService;
        _serverTagTimelineService = serverTagTimelineService;
        _tagImportService = tagImportService;
        _timelineLockService = timelineLockService;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task MergeTimelineIntoServerTagTimelineAsync(string sourceTimelineKey, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.DownloadDataFromClient);

        var sourceTimeline = await _timelineService.GetTimelineAsync(sourceTimelineKey).ConfigureAwait(false);
        if (sourceTimeline == null)
            throw new NotFoundException($"Timeline {sourceTimelineKey} not found!");

        // The target is chosen from the source timeline's owner, not from the caller, so the tags
        // land with whoever owns the source.
        var serverTagTimeline = await _serverTagTimelineService.GetServerTagTimelineAsync(sourceTimeline.OwnerId, cancellationToken).ConfigureAwait(false);
        if (serverTagTimeline == null)
            throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerId} not found!");

        // Without this check, the import would read and replace the same timeline and the delete
        // would then remove it.
        if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
            throw new OperationValidationException("Cannot merge same timeline!");

        // The lock waits up to ten seconds and is released before the source is locked, so the two
        // locks are never held together. TagMode.Replace is passed to the import.
        using (await _timelineLockService.LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
            await _tagImportService.ImportFromTimelineAsync(serverTagTimeline, sourceTimeline, TagMode.Replace, cancellationToken).ConfigureAwait(false);

        using (await _timelineLockService.LockTimelineForUpdateAsync(sourceTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
            await _timelineService.DeleteTimelineAsync(sourceTimeline.TimelineKey, "Merged into server tag timeline", null, cancellationToken).ConfigureAwait(false);
    }
}

public class MyTimelinesModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Autofac gives one instance per lifetime scope, so every resolve within a request's scope
        // shares the same service.
        builder.RegisterType<MyTimelinesControllerService>().InstancePerLifetimeScope();
    }
}
