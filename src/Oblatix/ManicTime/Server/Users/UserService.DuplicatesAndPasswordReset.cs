/*
 * Finds Windows-type accounts that share a username, ignoring case, keeps one per name and renames
 * the rest. It also resets a user's password when a supplied reset secret matches the stored
 * encrypted one. RenameDuplicateUsernames loads every user, groups them by name, picks a survivor
 * per group and saves each other member under a suffixed name. ResetPasswordAsync checks the four
 * request fields and loads the single user with the given type and key. It then compares reset
 * secrets and saves the new password hash with the encrypted token and cookie secret.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.RenameDuplicateUsernames"))
            {
                StringComparer comparison = StringComparer.OrdinalIgnoreCase;

                ServerUser[] allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

                // Grouping ignores case, so "Bob" and "bob" form one group; only groups with two
                // or more members are kept.
                IEnumerable<KeyValuePair<string, ServerUser[]>> sameUsernames = allUsers
                    .Where(a => a.UserType == "Windows")
                    .GroupBy(a => a.Username, comparison)
                    .ToDictionary(a => a.Key, a => a.ToArray())
                    .Where(a => a.Value.Length > 1);

                foreach ((string username, ServerUser[] users) in sameUsernames)
                {
                    // The settings snapshot is read again for every duplicate group.
                    bool isWindowsAuth = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows";
                    WindowsUser? windowsUser = isWindowsAuth ? _windowsUserFinder.Find(username) : null;

                    // The kept record is the one whose UserKey matches the Windows account found
                    // for the name. If no account is found, Windows authentication is off or no
                    // record matches, the first record in the group is kept. SingleOrDefault
                    // throws if two records share that key.
                    ServerUser activeUser = windowsUser != null
                                            ? users.SingleOrDefault(a => a.UserKey == windowsUser.UserKey) ?? users[0]
                                            : users[0];

                    int uniqueNumber = 0;
                    ServerUser[] duplicates = users.Where(a => a != activeUser).ToArray();

                    foreach (ServerUser duplicate in duplicates)
                    {
                        // Each name keeps the duplicate's own casing. Example: two extra "bob"
                        // records become "bob_old" and then "bob_old1".
                        string renamedUsername = duplicate.Username + "_old" + (uniqueNumber == 0 ? "" : uniqueNumber.ToString());

                        await _userDatabase
                              .SaveAsync(duplicate.Update(renamedUsername, displayName: duplicate.DisplayName, userKey: duplicate.UserKey), cancellationToken)
                              .ConfigureAwait(false);

                        ApplicationLog.WriteInfo($"User with id {duplicate.UserId} renamed from {duplicate.Username} to {renamedUsername}.");

                        uniqueNumber++;
                    }
                }
            }
        }

        public async Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.ResetPasswordAsync"))
            {
                if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) ||
                    string.IsNullOrEmpty(manicTimeUser.Password) ||
                    string.IsNullOrEmpty(manicTimeUser.Token) ||
                    string.IsNullOrEmpty(manicTimeUser.CookieSecret))
                {
                    throw new ArgumentException("ResetPassword arguments are missing.");
                }

                ServerUser[] usersInDatabase = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);

                // Throws if more than one user has this type and key; no match gives null.
                ServerUser? userInDatabase = usersInDatabase.SingleOrDefault();

                // Returns null without saving when the user is missing, has no stored secret, or
                // the secrets differ.
                if (userInDatabase?.PasswordResetSecret == null || !PasswordResetSecretsMatch(manicTimeUser.PasswordResetSecret, TripleDesKeyring.DecryptString(userInDatabase.PasswordResetSecret)))
                {
                    return null;
                }

                string passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
                string token = TripleDesKeyring.EncryptString(manicTimeUser.Token);
                string cookieSecret = TripleDesKeyring.EncryptString(manicTimeUser.CookieSecret);

                ServerUser user = userInDatabase.ResetPassword(passwordHash, token, cookieSecret);

                user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);

                return user;
            }
        }

        /// <summary>
        /// Two nulls count as a match, and a single null does not.
        /// </summary>
        private static bool PasswordResetSecretsMatch(string? provided, string? stored)
        {
            if (provided == null || stored == null)
            {
                return provided == stored;
            }

            // FixedTimeEquals returns false for arrays of different lengths. For equal lengths,
            // its running time does not depend on where the bytes differ.
            return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(provided), Encoding.UTF8.GetBytes(stored));
        }
    }
}
