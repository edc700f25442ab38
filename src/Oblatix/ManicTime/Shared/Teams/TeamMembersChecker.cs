using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Teams;

public class TeamMembersChecker(IUserAccessor userAccessor, ServerRoleDatabase serverRoleDatabase, TeamDatabase teamDatabase)
{
    /// <summary>
    /// The other members of the teams over which the current user's roles grant the operation.
    /// </summary>
    public async Task<TeamMember[]> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
    {
        var userId = userAccessor.User.UserId;
        var teamIds = (await serverRoleDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(a => a.TeamIds != null && a.UserIds.Contains(userId) && a.Operations.Contains(operation))
            .SelectMany(a => a.TeamIds).ToHashSet();
        return (await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(a => teamIds.Contains(a.Id)).SelectMany(a => a.Members).Where(a => a.UserId != userId).ToArray();
    }
}
