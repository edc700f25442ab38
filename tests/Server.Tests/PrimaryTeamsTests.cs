using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class PrimaryTeamsTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    private static async Task<ServerUser> UserAsync(TestHost host, int userId) => (await host.Get<IUserDatabase>().GetUsersAsync(None, userId)).Single();

    /// <summary>
    /// Each updater run writes one "Primary teams updated" line, so this counts runs.
    /// </summary>
    private static int UpdateCount(TestHost host) => File.ReadAllLines(host.FileLoggerWriter.FilePath).Count(a => a.Contains("Primary teams updated"));

    /// <summary>
    /// Polls every 100 ms until the condition holds or 10 s have passed.
    /// </summary>
    private static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        // Gives up silently after 10 s; the following Assert is what reports a timeout.
        for (var deadline = DateTime.UtcNow.AddSeconds(10); !await condition() && DateTime.UtcNow < deadline;)
            await Task.Delay(100);
    }

    [Fact]
    public async Task SavedTeamMovesPrimaryTeamsAfterASecond()
    {
        using var host = new TestHost();
        host.StartContainer();
        var ann = await host.AddUserAsync("ann", "pw");
        var teams = host.Get<TeamDatabase>();
        var first = await teams.SaveAsync(new Team(0, "First", new[] { new TeamMember(ann.UserId) }), None);
        // Primary teams are set in the background, so the test waits instead of asserting at once.
        await WaitUntilAsync(async () => (await UserAsync(host, ann.UserId)).PrimaryTeamId == first.Id);
        Assert.Equal(first.Id, (await UserAsync(host, ann.UserId)).PrimaryTeamId);

        await teams.SaveAsync(new Team(0, "Second", new[] { new TeamMember(ann.UserId) }), None);
        // Removing ann from First moves her to Second, which got the next id, first.Id + 1.
        await teams.SaveAsync(first with { Members = [] }, None);
        await WaitUntilAsync(async () => (await UserAsync(host, ann.UserId)).PrimaryTeamId == first.Id + 1);
        Assert.Equal(first.Id + 1, (await UserAsync(host, ann.UserId)).PrimaryTeamId);
    }

    [Fact]
    public async Task UpdaterGivesTheFirstTeamThatCanBePrimaryOrNone()
    {
        using var host = new TestHost();
        host.StartContainer();
        var users = host.Get<IUserDatabase>();
        var ann = await host.AddUserAsync("ann", "pw");
        var ben = await host.AddUserAsync("ben", "pw");
        var eve = await host.AddUserAsync("eve", "pw");
        var teams = host.Get<TeamDatabase>();
        // Members marked "env" cannot make a team primary for themselves, so this team is primary
        // for nobody.
        var environmentOnly = await teams.SaveAsync(new Team(0, "Env", new[] { new TeamMember(ann.UserId, "env"), new TeamMember(eve.UserId, "env") }), None);
        var team = await teams.SaveAsync(new Team(0, "Team", new[] { new TeamMember(ann.UserId), new TeamMember(ben.UserId) }), None);
        // Ben's primary team is replaced by Team; eve's is cleared, since Team does not hold her
        // and Env cannot be primary for her.
        await users.SaveAsync(ben.SetPrimaryTeamId(environmentOnly.Id), None);
        await users.SaveAsync(eve.SetPrimaryTeamId(team.Id), None);

        await host.Get<PrimaryTeamUpdater>().UpdateAsync(None);

        Assert.Equal(team.Id, (await UserAsync(host, ann.UserId)).PrimaryTeamId);
        Assert.Equal(team.Id, (await UserAsync(host, ben.UserId)).PrimaryTeamId);
        Assert.Null((await UserAsync(host, eve.UserId)).PrimaryTeamId);
    }

    [Fact]
    public async Task SchedulerRunsCloseSchedulesOnceAndNothingAfterStop()
    {
        using var host = new TestHost();
        host.StartContainer();
        var scheduler = host.Get<PrimaryTeamUpdaterScheduler>();

        // Three schedules close together give one run; the one pending at StopAsync and any after
        // it never run, so the count stays 1.
        scheduler.Schedule(TimeSpan.FromMilliseconds(200));
        scheduler.Schedule(TimeSpan.FromMilliseconds(300));
        scheduler.Schedule(TimeSpan.FromMilliseconds(100));
        await WaitUntilAsync(() => Task.FromResult(UpdateCount(host) > 0));

        scheduler.Schedule(TimeSpan.FromMilliseconds(200));
        await scheduler.StopAsync();
        scheduler.Schedule(TimeSpan.Zero);
        await Task.Delay(500);
        Assert.Equal(1, UpdateCount(host));
    }

    [Fact]
    public void ItemsAreGroupedByTheirUsersPrimaryTeam()
    {
        var team = new Team(1, "Team", new[] { new TeamMember(1), new TeamMember(2, "env") });
        var users = new Dictionary<string, ServerUser>
        {
            ["a"] = new() { UserId = 1, PrimaryTeamId = 1 },
            ["b"] = new() { UserId = 3 },
            ["c"] = new() { UserId = 4, PrimaryTeamId = 9 }
        };

        // Items whose user is missing, has no primary team, or has one absent from the dictionary
        // are left out, so only "a" is grouped.
        var groups = new[] { "a", "b", "c", "none" }.GroupByPrimaryTeam(a => users.GetValueOrDefault(a), new Dictionary<int, Team> { [1] = team }).ToArray();

        Assert.Equal(team, Assert.Single(groups).Key);
        Assert.Equal(new[] { "a" }, groups[0]);
        Assert.True(team.CanBePrimaryTeamForUser(1));
        Assert.False(team.CanBePrimaryTeamForUser(2));
    }
}
