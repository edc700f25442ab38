using System.Net.Mail;
using Oblatix.ManicTime.Server.Users;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Where a user comes from: the server's own accounts, Windows, …
/// </summary>
public interface IUserSource
{
    string UserType { get; }
    string UserKey { get; }
    string Username { get; }

    /// <summary>
    /// The name and e-mail, or null when they cannot be had within the timeout.
    /// </summary>
    Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

public record UserDetails(string Name, string Email);

/// <summary>
/// A user of the server's own accounts, with the secrets of the call that names it.
/// </summary>
public class ManicTimeUser : IUserSource
{
    public string UserType => "ManicTime";
    public string UserKey => Username?.ToLowerInvariant();
    public string Username { get; init; }
    public string DisplayName { get; init; }
    public string LockSecret { get; init; }
    public string Password { get; init; }
    public string Token { get; init; }
    public string CookieSecret { get; init; }
    public string PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }

    /// <summary>
    /// The user name of an own account is its e-mail address.
    /// </summary>
    public bool ValidateEmail() => MailAddress.TryCreate(Username, out _);

    public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult(new UserDetails(DisplayName, Username));
}

public record GetOrCreateUserResult(ServerUser ServerUser, bool UserExisted);

public class UserNotFoundException : NotFoundException
{
    public UserNotFoundException() : base("User not found.")
    {
    }
}

public static class UserTypeAndKey
{
    public static string Format(string userType, string userKey) => userType + ":" + userKey;
}

public enum ServerUserOperation
{
    Delete,
    Archive,
    Activate,
    ResetPassword,
    ChangeEmail,
    Lock
}

public interface IWindowsUserFinder
{
    WindowsUser Find(string username);

    WindowsUser FindBySecurityId(string securityIdentifier);
}
