/*
 * Clears stale password resets by loading every user, picking those with a reset secret whose
 * reset date is over a day old, and saving each with the reset removed, one save at a time.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.TimeProviders;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync");
        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
        // Users with a secret but no date are left alone. The check is strictly greater than one
        // day, so a reset exactly 24 hours old stays, while one 25 hours old (about 1.04 days) is
        // cleared.
        var usersWithPasswordReset = users.Where(
                a => a.PasswordResetSecret is not null &&
                     a.PasswordResetDate.HasValue &&
                     _timeProvider.GetUtcDateTimeNow(DateTimeKind.Utc).Subtract(a.PasswordResetDate.Value).TotalDays >
                     1);
        foreach (var user in usersWithPasswordReset)
        {
            // The filter above runs lazily, so it is evaluated during this loop.
            await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
