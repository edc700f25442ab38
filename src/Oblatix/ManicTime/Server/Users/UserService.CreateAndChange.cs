/*
 * Creates, changes and deactivates server users, and checks whether an operation on a user is
 * allowed. Reads and writes go through the shared user database. User creation and the permission
 * check both ask HasAvailableUserSlotAsync whether the user limit leaves room. Secrets are
 * encrypted with TripleDesKeyring before saving.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Timelines;
using Microsoft.Extensions.Logging;

#nullable enable

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        /// <summary>
        /// Rebuilds the full set of allowed operations on every call, from the current
        /// authentication type, the caller's id and the slot check, then tests whether the
        /// requested operation is in it.
        /// </summary>
        public async Task<bool> CheckAllowedOperationAsync(
            int currentUserId,
            ServerUser user,
            ServerUserOperation serverUserOperation,
            CancellationToken cancellationToken)
        {
            var authenticationType = _globalAppSettings
                .GetSnapshot()
                .AuthenticationType();

            var isUserCountBelowLimit = await HasAvailableUserSlotAsync(cancellationToken)
                .ConfigureAwait(false);

            var usersOperationBuilder = new UsersAllowedOperationsBuilder(
                new UserAllowedOperationsBuilder(
                    authenticationType,
                    currentUserId,
                    isUserCountBelowLimit));

            var allowedOperations = usersOperationBuilder.Build(user);

            return allowedOperations.Contains(serverUserOperation);
        }

        public async Task ChangeUserEmailAsync(
            int userId,
            string email,
            CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.ChangeUserEmailAsync");

            var serverUsers = await _userDatabase
                .GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken)
                .ConfigureAwait(false);

            // SingleOrDefault gives null when no user matches and throws if the id query returns
            // more than one user.
            var serverUser = serverUsers.SingleOrDefault();

            if (serverUser is null)
                throw new NotFoundException($"User with id {userId} could not be found.");

            ServerUser newServerUser;

            // Only these two user types are handled. For ManicTime users the email is passed as
            // both the first and third arguments of Update. Windows users keep their username,
            // display name and key, and only the email changes.
            if (serverUser.UserType == "ManicTime")
            {
                newServerUser = serverUser.Update(email, serverUser.Name, email);
            }
            else if (serverUser.UserType == "Windows")
            {
                newServerUser = serverUser.Update(serverUser.Username, serverUser.DisplayName, serverUser.UserKey, email);
            }
            else
            {
                //NOTE: If we can't identify the user type, we can't change the email using this method.
                throw new UserNotFoundException();
            }

            // A user with a stored password keeps it but receives two newly generated tokens, each
            // encrypted.
            if (newServerUser.Password is not null)
            {
                newServerUser = newServerUser
                    .ResetPasswordHard(
                        newServerUser.Password,
                        TripleDesKeyring.EncryptString(_tokenGenerator.Generate()),
                        TripleDesKeyring.EncryptString(_tokenGenerator.Generate()));
            }

            // The save uses CancellationToken.None, so the caller's token can cancel the lookup
            // but not this write.
            await _userDatabase.SaveAsync(newServerUser, CancellationToken.None).ConfigureAwait(false);

            _logger.LogInformation($"User updated: {newServerUser.UserId},{newServerUser.UserKey},{newServerUser.Username}");
        }

        public async Task<ServerUser> CreateUserAsync(
            IUserSource manicTimeUser,
            CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.CreateUserAsync");

            // The cast throws InvalidCastException for any other IUserSource implementation,
            // before validation runs.
            var usr = (ManicTimeUser)manicTimeUser;
            if (string.IsNullOrEmpty(usr.LockSecret) || string.IsNullOrEmpty(usr.Username) || !usr.ValidateEmail())
            {
                throw new System.ArgumentException("CreateUser arguments are invalid or missing.");
            }

            var encryptedLockSecret = TripleDesKeyring.EncryptString(usr.LockSecret);

            var canAddNewUser = await HasAvailableUserSlotAsync(cancellationToken).ConfigureAwait(false);

            var newUser = ServerUser.CreateNew("ManicTime", usr.UserKey, usr.Username, usr.DisplayName, lockSecret: encryptedLockSecret);

            //Archive user if license limit has been reached.
            if (!canAddNewUser)
            {
                // The user is still saved and returned, only in archived state, so creation
                // succeeds even when the limit has been reached.
                newUser = newUser.Archive();
            }

            return await _userDatabase.SaveAsync(newUser, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServerUser?> DeactivateUserAsync(
            ServerUser serverUser,
            CancellationToken cancellationToken)
        {
            // Finds the user by type and key, not by id. A null return means no stored match, and
            // SingleOrDefault throws if there is more than one match.
            var serverUsers = await _userDatabase
                .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken)
                .ConfigureAwait(false);

            var dbServerUser = serverUsers.SingleOrDefault();

            if (dbServerUser is null)
                return null;

            // Deactivates the stored copy rather than the passed-in user, so fields changed only
            // on the argument are not saved.
            var deactivatedServerUser = dbServerUser.Deactivate();

            return await _userDatabase
                .SaveAsync(deactivatedServerUser, cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
