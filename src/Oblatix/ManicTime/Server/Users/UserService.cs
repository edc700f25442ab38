using Oblatix.ManicTime.Server.ProductivityAndCategories;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Shared.Teams;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Security.ServerRoles.Builtin;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    private readonly IUserDatabase _userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly LeaveService _leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder;
    private readonly ITimelineService _timelineService;
    private readonly PasswordHasher _passwordHasher;
    private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ILogger<UserService> _logger;
    private readonly TokenGenerator _tokenGenerator;
    private readonly IUserContextScopeFactory _userContextScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly NotificationService _notificationService;
    private readonly TagCombinationListDatabase _tagCombinationListDatabase;
    private readonly AnnualLeaveDatabase _annualLeaveDatabase;
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
    private readonly TimeProvider _timeProvider;
    private readonly LicenseResolver _licenseReader;

    /// <summary>
    /// Keyed lock used only by CreateUserAsync, keyed on the user source.
    /// </summary>
    private readonly AsyncLockWithKey _getOrCreateUserLock = new AsyncLockWithKey(true);

    public UserService(
        IUserDatabase userDatabase,
        ServerRoleDatabase serverRoleDatabase,
        TeamDatabase teamDatabase,
        LeaveService leaveService,
        LeaveTypeDatabase leaveTypeDatabase,
        IWindowsUserFinder windowsUserFinder,
        ITimelineService timelineService,
        PasswordHasher passwordHasher,
        ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
        GlobalAppSettings globalAppSettings,
        ILogger<UserService> logger,
        TokenGenerator tokenGenerator,
        IUserContextScopeFactory userContextScopeFactory,
        IMultitenancySettings multitenancySettings,
        NotificationService notificationService,
        IServiceProvider serviceProvider,
        TagCombinationListDatabase tagCombinationListDatabase,
        AnnualLeaveDatabase annualLeaveDatabase,
        AssignmentUpdaterFactory assignmentUpdaterFactory,
        TimeProvider timeProvider)
    {
        _userDatabase = userDatabase;
        _serverRoleDatabase = serverRoleDatabase;
        _teamDatabase = teamDatabase;
        _leaveService = leaveService;
        _leaveTypeDatabase = leaveTypeDatabase;
        _windowsUserFinder = windowsUserFinder;
        _timelineService = timelineService;
        _passwordHasher = passwordHasher;
        _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
        _globalAppSettings = globalAppSettings;
        _logger = logger;
        _tokenGenerator = tokenGenerator;
        _userContextScopeFactory = userContextScopeFactory;
        _multitenancySettings = multitenancySettings;
        _notificationService = notificationService;
        _tagCombinationListDatabase = tagCombinationListDatabase;
        _annualLeaveDatabase = annualLeaveDatabase;
        _assignmentUpdaterFactory = assignmentUpdaterFactory;
        _timeProvider = timeProvider;
        // Resolved from the service provider rather than injected directly.
        _licenseReader = serviceProvider.GetRequiredService<LicenseResolver>();
    }

    public bool CanEditUsers => true;

    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        // Deleting returns pending work items; each item's component processing runs concurrently
        // and the method completes only when all of them do, surfacing any failure.
        var workList = await _userDatabase.DeleteAsync(userId, cancellationToken);
        List<Task> tasks = new(workList.Count);
        foreach (var w in workList)
        {
            tasks.Add(w.GetComponentsProcessingTask(cancellationToken));
        }
        await Task.WhenAll(tasks);
    }

    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        await _userDatabase.RemoveAllDeletedUserReferencesAsync(cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    public Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    [SupportedOSPlatform("windows")]
    public Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        var ret = new List<ServerUser>();
        foreach (var source in userSources)
        {
            // Sources are processed one at a time in input order, and the result array keeps that
            // order; duplicate sources resolve to the same user.
            var (user, _) = await GetOrCreateUserAsync(source, cancellationToken);
            ret.Add(user);
        }

        return ret.ToArray();
    }

    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        var user = await GetAsync(userSource, cancellationToken);
        bool userIsNull = user == null;
        // Falls through to CreateUserAsync, which looks again under the lock, so WasUserCreated is
        // true whenever the first lookup missed, even if a concurrent caller created the user
        // meanwhile.
        user ??= await CreateUserAsync(userSource, cancellationToken);
        return new GetOrCreateUserResult(user, WasUserCreated: userIsNull);
    }

    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        var ret = await _userDatabase.GetUserAsync(userSource, cancellationToken);
        return ret;
    }

    public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
    {
        // Creation is serialised per user source, so concurrent first logins for the same identity
        // cannot both insert a user.
        var lockScope = await _getOrCreateUserLock.LockScopeAsync(manicTimeUser, cancellationToken);

        await using var __ = lockScope;
        // Re-checked under the lock: another caller may have created this user between the
        // unlocked lookup in GetOrCreateUserAsync and acquiring the lock.
        var ret = await _userDatabase.GetUserAsync(manicTimeUser, cancellationToken);
        if (ret != null)
            return ret;

        ret = _userDatabase.CreateFromUserSource(manicTimeUser);

        // Logged before the organisation is resolved, so this message appears even if the
        // organisation lookup later throws.
        _logger.LogDebug("Creating new user {userId} {username}", ret.UserId, ret.Username);

        var teamOrgs = await _teamDatabase.GetOrganisationsWithFreeSeatCountingTowardsTotalUsersAsync(cancellationToken);
        // Without multitenancy exactly one organisation is expected to have a free seat; Single
        // throws on zero or several, so a missing seat or ambiguous setup fails creation instead
        // of silently picking an organisation.
        var org = _multitenancySettings.IsMultitenancyEnabled
            ? teamOrgs.FirstOrDefault()
            // using Single intentionally (not SingleOrDefault)
            : teamOrgs.Single();

        // Only reachable with multitenancy on, when no organisation has a free seat counting
        // towards total users.
        if (org == null)
        {
            _logger.LogWarning("Multi-tenancy license exceeds max allowed tenants, falling back to on premises behaviour and assigning the user to the lowest-id organization");
            org = await _teamDatabase.GetFirstOrganisationAsync(cancellationToken);
        }

        // The user joins only the organisation's first team; an organisation with no teams gives
        // an empty list.
        ret.TeamIds = org.TeamIds is [var firstTeamId, ..] ? [firstTeamId] : [];
        // Cast to int? so an empty team list yields null rather than 0 as the primary team.
        ret.PrimaryTeamId = org.TeamIds.Cast<int?>().FirstOrDefault();

        if (_multitenancySettings.IsMultitenancyEnabled)
        {
            // Team membership is cleared but the primary team chosen above is kept.
            ret.TeamIds = []; // PrimaryTeamId has been set already, users are added to orgs differently now
        }

        // Every new user starts with exactly one role, the builtin License role, replacing
        // whatever CreateFromUserSource set.
        ret.RoleIds = new[] { await _serverRoleDatabase.FromBuiltinAsync(BuiltinServerRoles.License, cancellationToken) };

        ret.JobTitle = manicTimeUser.JobTitle;
        ret.PhoneWork = manicTimeUser.WorkPhoneNumber;
        ret.PhoneOther = manicTimeUser.OtherPhoneNumber;
        ret.Address = manicTimeUser.Address;
        ret.Email = manicTimeUser.Email;

        return ret;
    }

    public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        // The user is read back after unlocking so the returned object reflects the cleared
        // lockout state.
        await _userDatabase.UnlockUserForFailedLoginAttemptAsync(user, cancellationToken);
        _logger.LogInformation("User {username} unlocked for failed logins", user.Locator);
        var updatedUser = await _userDatabase.GetUserAsync(user, cancellationToken);
        // Assumes the user exists; a missing user yields null despite the non-nullable return
        // type.
        return updatedUser!;
    }

    public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        // Only re-reads the user; nothing here changes its lock state.
        var updatedUser = await _userDatabase.GetUserAsync(user, cancellationToken);
        return updatedUser!;
    }

    public async Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
    {
        // Only PrimaryTeamId is set in the update; a null primaryTeamId is passed through as an
        // option carrying null.
        var user = await _userDatabase.UpdateUserAsync(userId, new UserUpdateInfo
        {
            PrimaryTeamId = primaryTeamId.ToOption(),
        }, cancellationToken);

        return user;
    }
}
