/*
 * Manages server users by holding the databases and services that user operations need and
 * exposing some of those operations through the IUserService interface. The constructor stores
 * each injected dependency in a read-only field, so every member shares the same instances for the
 * lifetime of the service. The public async methods do no work themselves: each passes its
 * arguments and cancellation token to another method of this class and returns that method's task.
 * The Active Directory update and the duplicate username renaming are marked Windows-only, so the
 * platform analyzer warns about callers that are not.
 */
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
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;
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
    /// <summary>
    /// Source of the current time, taken as a TimeProvider instead of reading the system clock
    /// directly.
    /// </summary>
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Set from the service provider in the constructor rather than passed in as its own
    /// constructor argument.
    /// </summary>
    private readonly LicenseResolver _licenseReader;

    /// <summary>
    /// Keyed lock used only by GetOrCreateUserAsync, keyed on the user type and key.
    /// </summary>
    private readonly AsyncLockWithKey _getOrCreateUserLock = new AsyncLockWithKey(true);

    /// <summary>
    /// Every dependency is stored as given except the IServiceProvider, which is used only to
    /// resolve LicenseResolver and is not kept in a field.
    /// </summary>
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
        // GetRequiredService throws if LicenseResolver is not registered, so a missing
        // registration makes constructing UserService fail instead of leaving the field null.
        _licenseReader = serviceProvider.GetRequiredService<LicenseResolver>();
    }

    /// <summary>
    /// Fixed at true, so any caller that checks this before editing users through this service
    /// always finds editing allowed.
    /// </summary>
    public bool CanEditUsers => true;

    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        // Awaited here rather than returned, so this method adds its own async state machine
        // around the call.
        await RemoveAllDeletedUserReferences(cancellationToken);
    }

    /// <summary>
    /// Returns the inner task directly without awaiting it, so the caller awaits the Active
    /// Directory update itself.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        return UpdateNamesFromActiveDirectory(users, cancellationToken);
    }

    /// <summary>
    /// Marked Windows-only like the Active Directory update, so the platform analyzer flags callers
    /// on other platforms.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        return RenameDuplicateUsernames(cancellationToken);
    }

}
