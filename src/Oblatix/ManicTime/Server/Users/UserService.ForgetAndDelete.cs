/*
 * Handles password-reset requests and user deletion. ForgetPasswordAsync checks the reset data,
 * loads the user by type and key, skips locked accounts, and saves the user with an encrypted
 * reset secret. DeleteAsync saves the user as deleted before calling RemoveAllUserReferences with
 * the saved copy. The private helpers remove the user's custom work-time entries from app settings
 * and delete every timeline keyed to the user.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.ForgetPasswordAsync", null))
            {
                // Both the secret and the date are required, and an empty secret counts as
                // missing; the date check also guards the .Value read below.
                if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || manicTimeUser.PasswordResetDate == null)
                    throw new ArgumentException("ForgetPassword arguments are missing.");

                // SingleOrDefault yields null when nothing matches and throws if several users
                // share the type and key.
                var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All
                        .WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
                    .ConfigureAwait(false))
                    .SingleOrDefault();

                // A non-empty LockSecret marks a locked account, which gets the same null result
                // as an unknown user instead of an exception.
                if (user == null || !string.IsNullOrEmpty(user.LockSecret))
                {
                    return null;
                }

                // Only the encrypted secret reaches the user object; the method returns the saved
                // user.
                var userWithChangedPassword = user.ForgetPassword(TripleDesKeyring.EncryptString(manicTimeUser.PasswordResetSecret), manicTimeUser.PasswordResetDate.Value);
                return await _userDatabase.SaveAsync(userWithChangedPassword, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.Delete", null))
            {
                var user = (await _userDatabase
                            .GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken)
                            .ConfigureAwait(false))
                        .SingleOrDefault();

                // An early return on already-deleted users makes repeated calls no-ops, so
                // reference cleanup does not run twice.
                if (user == null || user.Deleted)
                    return;

                var deletedUser = await _userDatabase.SaveAsync(user.Delete(), cancellationToken).ConfigureAwait(false);

                await RemoveAllUserReferences(deletedUser, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task DeleteCustomWorkTimeAsync(int userId, CancellationToken cancellationToken)
        {
            var snapshot = _globalAppSettings.GetSnapshot();

            // Multitenant OpenIdConnect setups use the default updater and all others use the
            // global-scope one; the updater is acquired with CancellationToken.None.
            using (var globalAppSettings = snapshot.AuthenticationType() == "OpenIdConnect" && snapshot.MultitenancyEnabled()
                ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
                : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None))
            {
                var customWorkTimes = globalAppSettings.GetWorkTimeCustomWorkTime();
                // Matching is by exact URL, so user 42 matches "/users/42" only; ToArray copies
                // the matches before RemoveRange changes the list.
                var urls = customWorkTimes.Where(ct => ct.Url == $"/users/{userId}").ToArray();

                // Settings are written and committed only when an entry was removed.
                if (urls.Any())
                {
                    customWorkTimes.RemoveRange(urls);
                    globalAppSettings.SetWorkTimeCustomWorkTime(customWorkTimes);
                    await globalAppSettings.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            var timelines = await _timelineService.GetTimelinesAsync(
                    cancellationToken)
                .ConfigureAwait(false);

            // Timelines whose key has no user are skipped.
            var usersTimelines = timelines.Where(tl =>
                tl.TimelineKey.User != null && tl.TimelineKey.User.Value == userId);

            foreach (var timeline in usersTimelines)
            {
                // Timelines are deleted one at a time, each waiting for the previous call.
                await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", null, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
    }
}
