using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

/// <summary>
/// The other part of the license provider: a license key is the key alphabet's Base32 of the DES
/// encrypted key body (the seat count in two bytes, then the key data as UTF-8) followed by the
/// RSA SHA-1 signature of the configuration's key seed and that body.
/// </summary>
internal partial class FileLicenseProvider
{
    internal const string Base32Alphabet = KeyAlphabet;

    /// <summary>
    /// The DES key and IV of the license keys are license parameters of the hidden number table.
    /// </summary>
    static FileLicenseProvider()
    {
        s_key = new byte[8];
        s_iv = new byte[8];
        for (int i = 0; i < 8; i++)
        {
            s_key[i] = (byte)ResourceArrays.GetInt(25 + i);
            s_iv[i] = (byte)ResourceArrays.GetInt(33 + i);
        }
    }

    private static byte[] BuildKeySeed(string description, int level) =>
        SHA256.HashData(Encoding.UTF8.GetBytes(description + ":" + level.ToString(System.Globalization.CultureInfo.InvariantCulture)));

    protected virtual string ComposeLicenseKey(ConfigEntry entry, byte[] seed, byte[] payload, int count)
    {
        byte[] body = new byte[] { (byte)(count >> 8), (byte)count }.Concat(payload).ToArray();
        byte[] signature = entry.SigningProvider.SignData(seed.Concat(body).ToArray(), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
        return EncryptToBase32(body.Concat(signature).ToArray(), entry.Mode);
    }

    protected virtual ManagedLicense ParseLicense(string licenseKey, LicenseContext context, Type type)
    {
        string key = null;
        return ParseLicense(licenseKey, context.UsageMode, false, ref key);
    }

    /// <summary>
    /// Gives the license of a key that the current configuration verifies, or null; readKey hands
    /// the key data back through key.
    /// </summary>
    protected virtual ManagedLicense ParseLicense(string licenseKey, LicenseUsageMode usageMode, bool readKey, ref string key)
    {
        ConfigEntry entry = s_currentRecord;
        if (string.IsNullOrWhiteSpace(licenseKey) || entry == null)
            return null;

        byte[] data;
        try
        {
            data = DecryptFromBase32(licenseKey.Trim(), entry.Mode);
        }
        catch (Exception e) when (e is CryptographicException or FormatException or ArgumentException)
        {
            return null;
        }

        int signatureLength = entry.SigningProvider.KeySize / 8;
        if (data.Length < 2 + signatureLength)
            return null;

        byte[] body = data[..^signatureLength];
        byte[] seed = BuildKeySeed(entry.Description, entry.Level);
        bool verified;
        try
        {
            verified = entry.SigningProvider.VerifyData(seed.Concat(body).ToArray(), data[^signatureLength..], HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
        }
        catch (CryptographicException e)
        {
            throw new SHA1EncryptionNotSupportedException("SHA-1 signatures cannot be verified on this platform.", e);
        }
        if (!verified)
            return null;

        string keyData = Encoding.UTF8.GetString(body, 2, body.Length - 2);
        if (readKey)
            key = keyData;
        return new ManagedLicense(licenseKey, body[0] << 8 | body[1], keyData);
    }
}
