/*
 * Unlocks or hard-resets a user's credentials and records a mail error or primary team for a user.
 * Each method loads one user record from the user database, applies a change method on the loaded
 * user, and saves the result. Unlock and hard reset handle credentials the same way: the password
 * is hashed, and the token and cookie secret are encrypted with TripleDesKeyring before storage.
 * Each method runs inside a profiler scope.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task("UserService.UnlockUserAsync", null);
        // The cast throws if the source is not a ManicTimeUser, and all four fields must be
        // non-empty before any database access.
        var manicTimeUser = (ManicTimeUser)user;
        if ( //
            string.IsNullOrEmpty(manicTimeUser.LockSecret) || //
            string.IsNullOrEmpty(manicTimeUser.Password) || //
            string.IsNullOrEmpty(manicTimeUser.Token) || //
            string.IsNullOrEmpty(manicTimeUser.CookieSecret))
        {
            throw new ArgumentException("UnlockUser arguments are missing.");
        }
        // SingleOrDefault yields null when no row matches the type and key, and throws when
        // several do.
        var userResult = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
            .ConfigureAwait(false)).SingleOrDefault();
        // The stored lock secret is decrypted and compared with the supplied one. A missing user,
        // an absent lock secret or a mismatch all return null, so callers cannot tell these cases
        // apart.
        if (userResult is null || userResult.LockSecret is not { } lockSecret || TripleDesKeyring.DecryptString(lockSecret) != manicTimeUser.LockSecret)
        {
            return null;
        }
        // Only a hash of the password is stored. The token and cookie secret are stored encrypted,
        // so they stay recoverable.
        var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
        var token = TripleDesKeyring.EncryptString(manicTimeUser.Token);
        var cookieSecret = TripleDesKeyring.EncryptString(manicTimeUser.CookieSecret);
        var unlockedUser = userResult.Unlock(passwordHash, token, cookieSecret);
        return await _userDatabase.SaveAsync(unlockedUser, cancellationToken).ConfigureAwait(false);
    }
    public async Task<ServerUser?> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task("UserService.ResetPasswordHardAsync", null);
        // Unlike unlock, no lock secret is required or checked, so any user matching the type and
        // key is reset.
        if ( //
            string.IsNullOrEmpty(manicTimeUser.Password) || //
            string.IsNullOrEmpty(manicTimeUser.Token) || //
            string.IsNullOrEmpty(manicTimeUser.CookieSecret))
        {
            throw new ArgumentException("ResetPasswordHard arguments are missing.");
        }
        var userResult = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
            .ConfigureAwait(false)).SingleOrDefault();
        if (userResult is null)
        {
            return null;
        }
        var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
        var token = TripleDesKeyring.EncryptString(manicTimeUser.Token);
        var cookieSecret = TripleDesKeyring.EncryptString(manicTimeUser.CookieSecret);
        var resetUser = userResult.ResetPasswordHard(passwordHash, token, cookieSecret);
        return await _userDatabase.SaveAsync(resetUser, cancellationToken).ConfigureAwait(false);
    }
    public async Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task("UserService.SetMailErrorAsync", null);
        // A missing user throws here, whereas SetPrimaryTeamAsync returns null instead.
        var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds([userId]), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        if (user is null)
        {
            throw new ArgumentException($"User with id {userId} could not be found.");
        }
        if (user.UserType != "ManicTime")
        {
            throw new InvalidOperationException("Invalid user type");
        }
        // Users without a stored lock secret are rejected before the mail error is set.
        if (string.IsNullOrEmpty(user.LockSecret))
        {
            throw new InvalidOperationException("Invalid user active status.");
        }
        user = user.SetMailError(mailError);
        await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }
    public async Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task("UserService.SetPrimaryTeamAsync", null);
        var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        if (user is null)
        {
            return null;
        }
        // A null primaryTeamId is passed through as is.
        user = user.SetPrimaryTeamId(primaryTeamId);
        return await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }
}
