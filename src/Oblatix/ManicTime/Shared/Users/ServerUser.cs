using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user of the server. Password is a hash; Token, CookieSecret, LockSecret and
/// PasswordResetSecret are encrypted. A user with a LockSecret is locked and cannot sign in.
/// </summary>
public record ServerUser
{
    public int UserId { get; init; }
    public string UserType { get; init; }
    public string UserKey { get; init; }
    public string Username { get; init; }
    public string DisplayName { get; init; }
    public string Email { get; init; }
    public string Password { get; init; }
    public string Token { get; init; }
    public string CookieSecret { get; init; }
    public string LockSecret { get; init; }
    public string PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }
    public string MailError { get; init; }
    public int? PrimaryTeamId { get; init; }
    public bool Archived { get; init; }
    public bool Deactivated { get; init; }
    public bool Deleted { get; init; }

    /// <summary>
    /// Name is not serialized, so stored documents carry only DisplayName.
    /// </summary>
    [JsonIgnore]
    public string Name => DisplayName;

    /// <summary>
    /// UserId stays 0 here, so IUserDatabase.SaveAsync assigns the id on the first save.
    /// </summary>
    public static ServerUser CreateNew(string userType, string userKey, string username, string name, string emailAddress = null, string lockSecret = null) =>
        new() { UserType = userType, UserKey = userKey, Username = username, DisplayName = name, Email = emailAddress, LockSecret = lockSecret };

    /// <summary>
    /// Keeps the current Email; use the four-argument overload to change it.
    /// </summary>
    public ServerUser Update(string username, string displayName, string userKey) => Update(username, displayName, userKey, Email);

    public ServerUser Update(string username, string displayName, string userKey, string email) =>
        this with { Username = username, DisplayName = displayName, UserKey = userKey, Email = email };

    public ServerUser Archive() => this with { Archived = true };

    public ServerUser Deactivate() => this with { Deactivated = true };

    public ServerUser Delete() => this with { Deleted = true };

    public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret };

    /// <summary>
    /// Goes through ResetPasswordHard, so unlocking also drops any pending password reset; the new
    /// credentials and the cleared LockSecret land in the same copy.
    /// </summary>
    public ServerUser Unlock(string password, string token, string cookieSecret) => ResetPasswordHard(password, token, cookieSecret) with { LockSecret = null };

    public ServerUser ResetPassword(string password, string token, string cookieSecret) => ResetPasswordHard(password, token, cookieSecret);

    /// <summary>
    /// Clearing PasswordResetSecret and PasswordResetDate means no earlier reset secret remains on
    /// the user once new credentials are set.
    /// </summary>
    public ServerUser ResetPasswordHard(string password, string token, string cookieSecret) =>
        this with { Password = password, Token = token, CookieSecret = cookieSecret, PasswordResetSecret = null, PasswordResetDate = null };

    public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) =>
        this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

    public ServerUser SetMailError(string mailError) => this with { MailError = mailError };

    public ServerUser SetPrimaryTeamId(int? primaryTeamId) => this with { PrimaryTeamId = primaryTeamId };
}
