using System.Net;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.ProductivityAndCategories;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class UserServiceTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// An invitation carries only a lock secret. It is the secret UnlockUserAsync checks later.
    /// </summary>
    private static ManicTimeUser Invite(string email, string lockSecret = "lock") => new() { Username = email, DisplayName = email, LockSecret = lockSecret };

    /// <summary>
    /// Token is built from the password, so an issued token shows which password produced it.
    /// </summary>
    private static ManicTimeUser Secrets(string email, string password, string lockSecret = null, string resetSecret = null) => new()
    {
        Username = email, LockSecret = lockSecret, PasswordResetSecret = resetSecret, Password = password, Token = "token-" + password, CookieSecret = "cookie"
    };

    [Fact]
    public async Task InvitedUserIsUnlockedAndSignsIn()
    {
        using var host = new TestHost();
        host.StartContainer();
        var users = host.Get<UserService>();

        var invited = await users.CreateUserAsync(Invite("ann@example.com"), None);
        Assert.NotNull(invited.LockSecret);
        Assert.False(invited.Archived);
        // A wrong lock secret yields null rather than an exception.
        Assert.Null(await users.UnlockUserAsync(Secrets("ann@example.com", "new", lockSecret: "wrong"), None));
        Assert.NotNull((await users.UnlockUserAsync(Secrets("ann@example.com", "new", lockSecret: "lock"), None)).Token);
        // A second invite on the same host comes back archived.
        Assert.True((await users.CreateUserAsync(Invite("ben@example.com"), None)).Archived);

        // The password set by unlocking must be accepted by the token endpoint, whose response
        // carries "token-new".
        await host.RunServerAsync(async url =>
        {
            using var client = new HttpClient();
            var response = await client.PostAsync(url + "/api/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password", ["username"] = "ann@example.com", ["password"] = "new"
            }));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("token-new", await response.Content.ReadAsStringAsync());
        });

        // LockSecret is stored encrypted. Decrypting it gives back the new secret "again".
        var locked = await users.LockUserAsync(Secrets("ann@example.com", null, lockSecret: "again"), None);
        Assert.Equal("again", TripleDesKeyring.DecryptString(locked.LockSecret));
    }

    [Fact]
    public async Task ForgottenPasswordIsResetWithTheRightSecretAndExpiresAfterADay()
    {
        using var host = new TestHost();
        host.StartContainer();
        var users = host.Get<UserService>();
        await users.CreateUserAsync(Invite("ann@example.com"), None);
        await users.UnlockUserAsync(Secrets("ann@example.com", "old", lockSecret: "lock"), None);
        await users.CreateUserAsync(Invite("old@example.com"), None);
        var stale = (await host.Get<IUserDatabase>().GetAllUsersAsync(None))[1];
        // This reset is 24.1 hours old, just past a day. Ann's below is 23.9 hours old, just
        // inside, so only this one expires.
        await host.Get<IUserDatabase>().SaveAsync(stale.Unlock("x", "y", "z").ForgetPassword("s", DateTime.UtcNow.AddHours(-24.1)), None);

        var now = DateTime.UtcNow.AddHours(-23.9);
        Assert.NotNull(await users.ForgetPasswordAsync(new ManicTimeUser { Username = "ann@example.com", PasswordResetSecret = "reset", PasswordResetDate = now }, None));
        // A wrong reset secret yields null and leaves the valid reset in place for the later
        // successful reset.
        Assert.Null(await users.ResetPasswordAsync(Secrets("ann@example.com", "wrong", resetSecret: "other"), None));

        await users.RemoveAllExpiredPasswordResetsAsync(None);
        var all = await host.Get<IUserDatabase>().GetAllUsersAsync(None);
        Assert.Null(all[1].PasswordResetSecret);
        Assert.NotNull(all[0].PasswordResetSecret);

        var reset = await users.ResetPasswordAsync(Secrets("ann@example.com", "new", resetSecret: "reset"), None);
        // The new token is stored encrypted, and the reset secret is cleared once used.
        Assert.Equal("token-new", TripleDesKeyring.DecryptString(reset.Token));
        Assert.Null(reset.PasswordResetSecret);
    }

    [Fact]
    public async Task EmailChangeMailErrorPrimaryTeamAndDeactivation()
    {
        using var host = new TestHost();
        host.StartContainer();
        var users = host.Get<UserService>();
        var user = await host.AddUserAsync("ann@example.com", "pw");

        // Changing the email rewrites both Username and UserKey and issues a new token, so the old
        // token no longer matches.
        await users.ChangeUserEmailAsync(user.UserId, "anna@example.com", None);
        var changed = (await host.Get<IUserDatabase>().GetUsersAsync(None, user.UserId)).Single();
        Assert.Equal("anna@example.com", changed.Username);
        Assert.Equal("anna@example.com", changed.UserKey);
        Assert.NotEqual(user.Token, changed.Token);

        Assert.Equal(3, (await users.SetPrimaryTeamAsync(user.UserId, 3, None)).PrimaryTeamId);
        Assert.True((await users.DeactivateUserAsync(changed, None)).Deactivated);
        // The mail error is refused for this signed-in user but accepted for an invited user who
        // has not unlocked yet.
        await Assert.ThrowsAsync<InvalidOperationException>(() => users.SetMailErrorAsync(user.UserId, "bounced", None));
        var invited = await users.CreateUserAsync(Invite("ben@example.com"), None);
        await users.SetMailErrorAsync(invited.UserId, "bounced", None);
        Assert.Equal("bounced", (await host.Get<IUserDatabase>().GetUsersAsync(None, invited.UserId)).Single().MailError);
    }

    [Fact]
    public async Task UsersAreGotOrCreatedFromAUserSource()
    {
        using var host = new TestHost();
        host.StartContainer();
        var users = host.Get<UserService>();
        // A WindowsUser is a user source. Its lookup supplies the display name and email for a
        // newly created user.
        var bob = new WindowsUser("S-1-5-21-7", @"DOMAIN\bob", (_, _) => Task.FromResult(new UserDetails("Bob", "bob@example.com")));

        var created = await users.GetOrCreateUserAsync(bob, None);
        Assert.False(created.UserExisted);
        Assert.Equal(("Bob", "bob@example.com"), (created.ServerUser.DisplayName, created.ServerUser.Email));
        // The second call finds the user by the same source instead of creating a duplicate.
        Assert.True((await users.GetOrCreateUserAsync(bob, None)).UserExisted);
        Assert.Equal(created.ServerUser.UserId, (await users.GetAsync(bob, None)).UserId);

        // A source whose details lookup returns null still gets a user, and that user comes back
        // archived.
        var many = await users.GetOrCreateUsersAsync(new IUserSource[] { bob, new WindowsUser("S-1-5-21-8", @"DOMAIN\eve", (_, _) => Task.FromResult<UserDetails>(null)) }, None);
        Assert.Equal(created.ServerUser.UserId, many[0].UserId);
        Assert.True(many[1].Archived);
        // A ManicTimeUser source for an unknown username is never created and throws instead.
        await Assert.ThrowsAsync<UserNotFoundException>(() => users.GetOrCreateUserAsync(Invite("nobody@example.com"), None));
    }

    [Fact]
    public async Task DeletingAUserRemovesEveryReferenceToIt()
    {
        using var host = new TestHost();
        host.StartContainer();
        var users = host.Get<UserService>();
        var ann = await host.AddUserAsync("ann", "pw");
        var ben = await host.AddUserAsync("ben", "pw");
        // A second user in every store shows that deletion removes only the first user's entries.
        int a = ann.UserId, b = ben.UserId;
        await host.Get<TeamDatabase>().SaveAsync(new Team(0, "T", new[] { new TeamMember(a), new TeamMember(b) }), None);
        await host.Get<ServerRoleDatabase>().SaveAsync(new ServerRole(50, "Both", new[] { a, b }, []), None);
        var timelines = host.Get<ITimelineService>();
        await timelines.SaveTimelineAsync(new Timeline(new TimelineKey(a, "ta"), a, "Tags", []), None);
        await timelines.SaveTimelineAsync(new Timeline(new TimelineKey(b, "tb"), b, "Tags", []), None);
        await host.Get<LeaveService>().SaveAsync(new Leave(1, a), None);
        await host.Get<LeaveService>().SaveAsync(new Leave(2, b), None);
        await host.Get<AnnualLeaveDatabase>().SaveAsync(new AnnualLeave(1, new AnnualLeavePerson(a)), None);
        await host.Get<AnnualLeaveDatabase>().SaveAsync(new AnnualLeave(2, new AnnualLeavePerson(b)), None);
        await host.Get<NotificationService>().SaveAsync(new Notification(1, a), None);
        await host.Get<NotificationService>().SaveAsync(new Notification(2, b), None);
        await host.Get<AssignmentUpdaterFactory>().SaveAsync(new Assignment(1, a), None);
        await host.Get<AssignmentUpdaterFactory>().SaveAsync(new Assignment(2, b), None);
        using (var updater = await host.Settings.GetUpdaterForGlobalScopeAsync())
        {
            // Custom work times refer to users by "/users/" plus the id, and these references are
            // removed on delete too.
            updater.SetWorkTimeCustomWorkTime(new List<CustomWorkTime> { new() { Url = "/users/" + a }, new() { Url = "/users/" + b } });
            await updater.CommitAsync();
        }
        using (var updater = await host.Settings.GetUpdaterAsync(new[] { SettingsScopes.User(a) }))
        {
            updater.Set("theme", "dark");
            await updater.CommitAsync();
        }
        // The screenshot folder is named after the user id and must be gone after deletion.
        var screenshots = Directory.CreateDirectory(Path.Combine(host.DataDir, "Screenshots", a.ToString())).FullName;

        await users.DeleteAsync(a, None);
        // Deleting an already deleted user must not throw.
        await users.DeleteAsync(a, None);

        // IncludeMarkedAsDeleted shows that the record is removed, not just marked deleted.
        Assert.Equal(new[] { b }, (await host.Get<IUserDatabase>().GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, None)).Select(x => x.UserId));
        Assert.Equal(new[] { b }, (await host.Get<TeamDatabase>().GetAllAsync(None)).Single().Members.Select(x => x.UserId));
        Assert.Equal(new[] { b }, (await host.Get<ServerRoleDatabase>().GetAllAsync(None)).Single(x => x.Id == 50).UserIds);
        Assert.Equal(new[] { "tb" }, (await timelines.GetTimelinesAsync(None)).Select(x => x.TimelineKey.Key));
        Assert.Equal(new[] { b }, (await host.Get<LeaveService>().GetAllAsync(None)).Select(x => x.UserId));
        Assert.Equal(new[] { b }, (await host.Get<AnnualLeaveDatabase>().GetAllAsync(None)).Select(x => x.Person.Id));
        Assert.Equal(new[] { b }, (await host.Get<NotificationService>().GetAllAsync(None)).Select(x => x.UserId));
        Assert.Equal(new[] { b }, (await host.Get<AssignmentUpdaterFactory>().GetAllAsync(None)).Select(x => x.UserRef));
        Assert.Equal(new[] { "/users/" + b }, host.Settings.GetSnapshot().GetWorkTimeCustomWorkTime().Select(x => x.Url));
        using (var updater = await host.Settings.GetUpdaterAsync(new[] { SettingsScopes.User(a) }))
            Assert.Empty(updater.GetAllRootKeys());
        Assert.False(Directory.Exists(screenshots));
    }

    [Fact]
    public async Task AllowedOperationsFollowTheCallerTheAuthenticationTypeAndTheFreeSlot()
    {
        using var host = new TestHost();
        host.StartContainer();
        var users = host.Get<UserService>();
        var ann = await host.AddUserAsync("ann", "pw");
        var archived = await host.Get<IUserDatabase>().SaveAsync((await host.AddUserAsync("ben", "pw")).Archive(), None);

        var operations = await users.GetAllOperations(ann.UserId, new[] { ann, archived }, None);
        // On herself, the caller gets only ResetPassword and ChangeEmail, never Delete or Lock.
        Assert.Equal(new[] { ServerUserOperation.ResetPassword, ServerUserOperation.ChangeEmail }, operations[ann.UserId]);
        Assert.Equal(new[] { ServerUserOperation.Delete, ServerUserOperation.ResetPassword, ServerUserOperation.ChangeEmail, ServerUserOperation.Lock },
            await users.GetAllowedOperationsAsync(archived, ann.UserId));
        // With these two users there is no free user slot.
        Assert.False(await users.HasAvailableUserSlotAsync());

        // Once the first record is removed, a slot is free and activating the archived user is
        // allowed.
        await host.Get<IUserDatabase>().DeleteAsync(ann.UserId, None);
        Assert.True(await users.CheckAllowedOperationAsync(ann.UserId, archived, ServerUserOperation.Activate, None));
        // Under Windows authentication, resetting a password is no longer allowed.
        using (var updater = await host.Settings.GetUpdaterForGlobalScopeAsync())
        {
            updater.Set("authenticationType", "Windows");
            await updater.CommitAsync();
        }
        Assert.False(await users.CheckAllowedOperationAsync(ann.UserId, archived, ServerUserOperation.ResetPassword, None));
    }

    [Fact]
    public async Task MissingArgumentsAndUnknownUsersAreRefused()
    {
        using var host = new TestHost();
        host.StartContainer();
        var users = host.Get<UserService>();

        // An empty lock secret and a username that is not an email address are both argument
        // errors.
        await Assert.ThrowsAsync<ArgumentException>(() => users.CreateUserAsync(Invite("ann@example.com", lockSecret: ""), None));
        await Assert.ThrowsAsync<ArgumentException>(() => users.CreateUserAsync(Invite("not an address"), None));
        await Assert.ThrowsAsync<ArgumentException>(() => users.UnlockUserAsync(Secrets("ann@example.com", "", lockSecret: "lock"), None));
        await Assert.ThrowsAsync<ArgumentException>(() => users.LockUserAsync(Secrets("ann@example.com", "pw"), None));
        await Assert.ThrowsAsync<ArgumentException>(() => users.ResetPasswordAsync(Secrets("ann@example.com", "pw"), None));
        // A forgotten-password request without PasswordResetDate is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => users.ForgetPasswordAsync(new ManicTimeUser { Username = "ann@example.com", PasswordResetSecret = "s" }, None));
        // Unknown ids are not handled alike: the mail error throws ArgumentException, the email
        // change throws NotFoundException, and lock, hard reset and primary team return null.
        await Assert.ThrowsAsync<ArgumentException>(() => users.SetMailErrorAsync(99, "x", None));
        await Assert.ThrowsAsync<NotFoundException>(() => users.ChangeUserEmailAsync(99, "x@example.com", None));
        Assert.Null(await users.LockUserAsync(Secrets("nobody@example.com", null, lockSecret: "x"), None));
        Assert.Null(await users.ResetPasswordHardAsync(Secrets("nobody@example.com", "pw"), None));
        Assert.Null(await users.SetPrimaryTeamAsync(99, 1, None));
    }
}
