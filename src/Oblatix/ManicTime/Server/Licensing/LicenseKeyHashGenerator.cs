using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server.Licensing;

public static class LicenseKeyHashGenerator
{
    /// <summary>
    /// The hex SHA-256 of the key, so a key can be told apart without showing it.
    /// </summary>
    public static string GenerateHash(string licenseKey) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(licenseKey.Trim())));
}
