using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Teams;

public class TeamMembersChecker
{
    private readonly IUserAccessor _userAccessor;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase;

    public TeamMembersChecker(IUserAccessor userAccessor, ServerRoleDatabase serverRoleDatabase, TeamDatabase teamDatabase)
    {
        _userAccessor = userAccessor;
        _serverRoleDatabase = serverRoleDatabase;
        _teamDatabase = teamDatabase;
    }

    /// <summary>
    /// The other members of the teams over which the current user's roles grant the operation.
    /// </summary>
    public async Task<TeamMember[]> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
    {
        var userId = _userAccessor.User.UserId;
        // Only roles that list team ids and grant the operation to the current user count.
        var teamIds = (await _serverRoleDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(a => a.TeamIds != null && a.UserIds.Contains(userId) && a.Operations.Contains(operation))
            .SelectMany(a => a.TeamIds).ToHashSet();
        return (await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(a => teamIds.Contains(a.Id)).SelectMany(a => a.Members).Where(a => a.UserId != userId).ToArray();
    }
}
