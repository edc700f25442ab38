/*
 * Finds a server user by the source's user type and key, creating one on first sight, and works
 * out which operations a user may perform on each listed user. GetOrCreateUserAsync holds a lock
 * keyed on the formatted type and key while it queries the user database. It then either saves a
 * new record, archived when no license slot is free, or saves a changed username on the existing
 * record.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllOperations(
        int currentUserId,
        IEnumerable<ServerUser> users,
        CancellationToken cancellationToken)
    {
        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();

        // The license check runs once here and the same result is shared by every user built
        // below.
        var isUserCountBelowLicenseLimit = await HasAvailableUserSlotAsync(cancellationToken)
            .ConfigureAwait(false);

        var usersOperationBuilder = new UsersAllowedOperationsBuilder(
            new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserCountBelowLicenseLimit));
        // ToDictionary throws if two users in the list share a UserId.
        return users.ToDictionary(a => a.UserId, usersOperationBuilder.Build);
    }

    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.GetAsync");

        // SingleOrDefault yields null when nothing matches and throws when more than one user has
        // this type and key.
        return (await _userDatabase
            .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey),
                cancellationToken)
            .ConfigureAwait(false)).SingleOrDefault();
    }

    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(
        IUserSource userSource,
        CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.GetOrCreateUserAsync");

        // The lock is held until the method returns, so concurrent calls for the same type and key
        // cannot both create a record.
        using var __ = await _getOrCreateUserLock.LockAsync(
                UserTypeAndKey.Format(userSource.UserType, userSource.UserKey),
                cancellationToken)
            .ConfigureAwait(false);

        UserDatabaseQuery query = UserDatabaseQuery.All
            .WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
        ServerUser? user = (await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false)).SingleOrDefault();

        if (user == null)
        {
            // This is an exact type comparison, so only a source whose runtime type is
            // ManicTimeUser is refused, and a derived type goes on to creation.
            if (userSource.GetType() == typeof(ManicTimeUser))
            {
                throw new UserNotFoundException();
            }

            UserDetails? details;
            using (Profiler.Task("CreateUser"))
            {
                // Details may be null, in which case the name falls back to "" and the email to
                // null.
                details = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);

                user = ServerUser.CreateNew(
                    userType: userSource.UserType,
                    userKey: userSource.UserKey,
                    username: userSource.Username ?? "",
                    name: details?.Name ?? "",
                    emailAddress: details?.Email);

                bool isUserCountBelowLicenseLimit = await HasAvailableUserSlotAsync(cancellationToken).ConfigureAwait(false);
                if (!isUserCountBelowLicenseLimit)
                {
                    // If there are no free user slots, set the user as archived.
                    user = user.Archive();
                }

                user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
            }

            // The false flag marks a newly created user, and the true flag below marks one that
            // already existed.
            return new GetOrCreateUserResult(user, false);
        }
        else
        {
            // A null source username counts as "", so a null username against a stored "" causes
            // no save.
            if (user.Username != (userSource.Username ?? ""))
            {
                // Userchange automatically by relogging
                user = await _userDatabase.SaveAsync(
                    user.Update(
                        username: userSource.Username ?? "",
                        user.Name,
                        user.UserKey),
                    cancellationToken).ConfigureAwait(false);
            }

            return new GetOrCreateUserResult(user, true);
        }
    }
}
