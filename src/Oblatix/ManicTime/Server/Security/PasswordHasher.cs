using System.Security.Cryptography;
using Microsoft.AspNetCore.Identity;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Hashes and checks passwords with ASP.NET Core Identity's hasher.
/// </summary>
public class PasswordHasher
{
    private readonly PasswordHasher<object> _hasher = new();

    /// <summary>
    /// The user argument is null, so the hash depends on the password alone.
    /// </summary>
    public string HashPassword(string password) => _hasher.HashPassword(null, password);

    public bool VerifyHashedPassword(string hashedPassword, string password) =>
        hashedPassword != null && _hasher.VerifyHashedPassword(null, hashedPassword, password) != PasswordVerificationResult.Failed;
}

public class TokenGenerator
{
    /// <summary>
    /// 32 random bytes give 44 Base64 characters ending in one '='; trimming it and swapping '+'
    /// and '/' leaves 43 URL-safe characters.
    /// </summary>
    public string Generate() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
