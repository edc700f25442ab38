/*
 * Checks remaining user slots against the license, clears references held by users marked as
 * deleted, resolves many user sources into server users, and locks a stored user with an encrypted
 * secret. Each method reads through the shared user database. The profiled methods wrap their work
 * in a profiler scope that is disposed when the method returns.
 */
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<bool> HasAvailableUserSlotAsync(CancellationToken cancellationToken = default)
    {
        var userLicense = _licenseReader.GetLicense();
        var users = await _userDatabase.GetAsync(Oblatix.ManicTime.Shared.Users.UserDatabaseQuery.All with
        {
            IncludeArchived = false
        }, cancellationToken).ConfigureAwait(false);

        // Archived users are not counted. With no license the limit falls back to 1, so a single
        // non-archived user (1 < 1) already fills it.
        return users.Length < (userLicense?.License.MaxUsers ?? 1);
    }

    public async Task RemoveAllDeletedUserReferences(CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("UserService.RemoveAllDeletedUserReferences");
        // Deleted users must be included in the query so the filter below can select them.
        var users = await _userDatabase.GetAsync(Oblatix.ManicTime.Shared.Users.UserDatabaseQuery.All with
        {
            IncludeMarkedAsDeleted = true
        }, cancellationToken).ConfigureAwait(false);

        var deletedUsers = users.Where(x => x.Deleted);
        foreach (var deletedUser in deletedUsers)
        {
            // Users are processed one at a time, so a failure stops the loop and leaves later
            // users untouched.
            await RemoveAllUserReferences(deletedUser, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<Oblatix.ManicTime.Shared.Users.ServerUser[]> GetOrCreateUsersAsync(IEnumerable<Oblatix.ManicTime.Shared.Users.IUserSource> userSources, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("UserService.GetOrCreateUsersAsync");
        var serverUsers = new List<Oblatix.ManicTime.Shared.Users.ServerUser>();

        foreach (var user in userSources)
        {
            // Sources are resolved one after another, so the result keeps input order with one
            // entry per source, duplicates included.
            var envelope = await GetOrCreateUserAsync(user, cancellationToken).ConfigureAwait(false);
            serverUsers.Add(envelope.ServerUser);
        }

        return serverUsers.ToArray();
    }

    public async Task<Oblatix.ManicTime.Shared.Users.ServerUser?> LockUserAsync(Oblatix.ManicTime.Shared.Users.IUserSource user, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("UserService.LockUserAsync");
        
        // A source that is not a ManicTimeUser makes this cast throw InvalidCastException.
        var manicTimeUser = (Oblatix.ManicTime.Shared.Users.ManicTimeUser)user;

        if (string.IsNullOrEmpty(manicTimeUser.LockSecret))
        {
            throw new ArgumentException("LockUser arguments are missing.");
        }

        var usersByKey = await _userDatabase.GetAsync(Oblatix.ManicTime.Shared.Users.UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
        // SingleOrDefault throws if more than one user shares the type and key, and returns null
        // if none does.
        var userByKey = usersByKey.SingleOrDefault();
        if (userByKey == null)
        {
            return null;
        }
        
        // The secret is encrypted before it is passed to Lock, and the method returns whatever the
        // save returns.
        var lockedUser = userByKey.Lock(TripleDesKeyring.EncryptString(manicTimeUser.LockSecret));
        return await _userDatabase.SaveAsync(lockedUser, cancellationToken).ConfigureAwait(false);
    }
}
