using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Security;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

/// <summary>
/// A role grants its operations to its users: over everyone, or, with TeamIds, over the members of
/// those teams only.
/// </summary>
public record ServerRole(int Id, string Name, int[] UserIds, Operation[] Operations, int[] TeamIds = null) : IDocument;

/// <summary>
/// The server roles as documents "Roles/{id}".
/// </summary>
public class ServerRoleDatabase : DocumentCollection<ServerRole>
{
    public ServerRoleDatabase(DocumentDatabase documentDatabase) : base(documentDatabase, "Roles")
    {
    }

    public async Task<AuthorizationToken> GetAuthorizationTokenAsync(int userId, CancellationToken cancellationToken) =>
        new((await GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(a => a.TeamIds == null && a.UserIds.Contains(userId)).SelectMany(a => a.Operations));

    public async Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
    {
        foreach (var role in (await GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(a => a.UserIds.Contains(userId)))
            await SaveAsync(role with { UserIds = role.UserIds.Where(a => a != userId).ToArray() }, cancellationToken).ConfigureAwait(false);
    }
}
