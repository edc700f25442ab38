using Newtonsoft.Json;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class TimelineMergeTests
{
    private static readonly CancellationToken None = CancellationToken.None;
    private static readonly DateTime Day = new(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Hours are offsets from Day, so Tag(9, 11, "new") covers 09:00 to 11:00 UTC.
    /// </summary>
    private static TimelineTag Tag(int fromHour, int toHour, string name) => new(Day.AddHours(fromHour), Day.AddHours(toHour), new[] { name });

    /// <summary>
    /// The source "new" tag (9 to 11) overlaps target "overlapped" (8 to 10). Target "kept" (12 to
    /// 13) overlaps nothing.
    /// </summary>
    private static async Task<(TestHost Host, ServerUser User, Timeline Source, Timeline Target)> ArrangeAsync(params Operation[] operations)
    {
        var host = new TestHost();
        host.StartContainer();
        var user = await host.AddUserAsync("ann", "pw", operations);
        var source = new Timeline(new TimelineKey(user.UserId, "source"), user.UserId, "Tags", new[] { Tag(9, 11, "new") });
        var target = new Timeline(new TimelineKey(user.UserId, "target"), user.UserId, "ServerTags", new[] { Tag(8, 10, "overlapped"), Tag(12, 13, "kept") });
        await host.Get<ITimelineService>().SaveTimelineAsync(source, None);
        await host.Get<ITimelineService>().SaveTimelineAsync(target, None);
        return (host, user, source, target);
    }

    /// <summary>
    /// The merge runs as the given user because the service checks that caller's operations.
    /// </summary>
    private static Task MergeAsync(TestHost host, ServerUser user, string key) =>
        host.AsUserAsync(user, async () =>
        {
            await host.Get<MyTimelinesControllerService>().MergeTimelineIntoServerTagTimelineAsync(key, None);
            return 0;
        });

    [Fact]
    public async Task TimelineMergesIntoTheOwnersServerTagTimeline()
    {
        var (host, user, _, _) = await ArrangeAsync(Operation.DownloadDataFromClient);
        using var _ = host;

        await MergeAsync(host, user, "source");

        var timelines = host.Get<ITimelineService>();
        Assert.Null(await timelines.GetTimelineAsync("source"));
        // The overlapping target tag is replaced, the disjoint one stays, and the source timeline
        // is gone.
        Assert.Equal(new[] { "new", "kept" }, (await timelines.GetTimelineAsync("target")).Tags.Select(a => a.Tags[0]));
    }

    [Fact]
    public async Task RefusedMergesChangeNothing()
    {
        var (host, user, source, target) = await ArrangeAsync(Operation.DownloadDataFromClient);
        using var _ = host;
        var timelines = host.Get<ITimelineService>();

        // An unknown key, the ServerTags target itself, and a timeline owned by another id (99)
        // are each refused.
        await Assert.ThrowsAsync<NotFoundException>(() => MergeAsync(host, user, "unknown"));
        await Assert.ThrowsAsync<OperationValidationException>(() => MergeAsync(host, user, "target"));
        await timelines.SaveTimelineAsync(source with { TimelineKey = new TimelineKey(99, "orphan"), OwnerId = 99 }, None);
        await Assert.ThrowsAsync<OperationValidationException>(() => MergeAsync(host, user, "orphan"));

        var other = await host.AddUserAsync("ben", "pw");
        // A user without DownloadDataFromClient is refused before the key is looked up, even for
        // an unknown key.
        await Assert.ThrowsAsync<OperationNotAuthorizedException>(() => MergeAsync(host, other, "unknown"));

        // While the target is held for update, the merge gives up with a timeout instead of
        // waiting.
        using (await host.Get<TimelineLockService>().LockTimelineForUpdateAsync(target.TimelineKey, TimeSpan.Zero, None))
            await Assert.ThrowsAsync<TimeoutException>(() => MergeAsync(host, user, "source"));

        // Comparing serialized forms proves that no refused attempt changed either timeline.
        Assert.Equal(JsonConvert.SerializeObject(source), JsonConvert.SerializeObject(await timelines.GetTimelineAsync("source")));
        Assert.Equal(JsonConvert.SerializeObject(target), JsonConvert.SerializeObject(await timelines.GetTimelineAsync("target")));
    }
}
