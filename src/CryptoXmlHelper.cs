using System.ComponentModel;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Oblatix.ManicTime.Shared.Logging;

internal enum ConfigMode
{
    Default,
    /// <summary>
    /// Keys are written in dash-separated groups of five characters.
    /// </summary>
    Grouped
}

internal static class CryptoXmlHelper
{
    /// <summary>
    /// When set, failures to read or write a license file are shown and not thrown.
    /// </summary>
    public static bool ContinueOnError { get; set; } = true;

    public static RSACryptoServiceProvider CreateRSA() => new();

    public static void HydratePassword(RSACryptoServiceProvider provider, XmlReader reader, string elementName)
    {
        string xml = reader.ReadElementString(elementName);
        if (!string.IsNullOrEmpty(xml))
            provider.FromXmlString(xml);
    }

    public static void WritePassword(RSACryptoServiceProvider provider, XmlWriter writer, string elementName, bool includePrivateKey) =>
        writer.WriteElementString(elementName, provider.ToXmlString(includePrivateKey));

    public static byte[] ReadBytesArray(XmlReader reader, string elementName) => Convert.FromBase64String(reader.ReadElementString(elementName));

    public static byte[] Protect(RSACryptoServiceProvider provider, byte[] data) => provider.Encrypt(data, RSAEncryptionPadding.Pkcs1);

    /// <summary>
    /// The length rounded up to whole 8-byte cipher blocks.
    /// </summary>
    public static int GetPaddedLength(int length) => (length + 7) / 8 * 8;

    public static string EncodeBase32(byte[] data, ConfigMode mode)
    {
        var text = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (byte b in data)
        {
            buffer = buffer << 8 | b;
            for (bits += 8; bits >= 5; bits -= 5)
                text.Append(FileLicenseProvider.Base32Alphabet[buffer >> (bits - 5) & 31]);
        }
        if (bits > 0)
            text.Append(FileLicenseProvider.Base32Alphabet[buffer << (5 - bits) & 31]);
        return mode == ConfigMode.Grouped ? string.Join("-", text.ToString().Chunk(5).Select(a => new string(a))) : text.ToString();
    }

    public static byte[] DecodeBase32(string text, ConfigMode mode)
    {
        var data = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (char c in text.ToUpperInvariant().Where(c => c != '-'))
        {
            int value = FileLicenseProvider.Base32Alphabet.IndexOf(c);
            if (value < 0)
                throw new FormatException($"Invalid character '{c}'");
            buffer = buffer << 5 | value;
            if ((bits += 5) >= 8)
                data.Add((byte)(buffer >> (bits -= 8)));
        }
        return data.ToArray();
    }

    /// <summary>
    /// The installation hash of a license name: the key alphabet's Base32 of the SHA-1 of the name in
    /// upper case.
    /// </summary>
    public static string ComputeInstallationHash(string installationId) =>
        EncodeBase32(SHA1.HashData(Encoding.UTF8.GetBytes(installationId.Trim().ToUpperInvariant())), ConfigMode.Default);

    public static string GetLicenseDirectory(LicenseContext context, Type type) => Path.Combine(AppContext.BaseDirectory, "Licenses");

    public static void DeleteFile(string path)
    {
        if (File.Exists(path))
            File.Delete(path);
    }

    /// <summary>
    /// The key saved as the resource "{type}.lic" of the assembly, or null.
    /// </summary>
    public static string ReadSavedLicenseKey(Assembly assembly, Type type)
    {
        using Stream stream = assembly.GetManifestResourceStream(type.FullName + ".lic");
        return stream == null ? null : new StreamReader(stream).ReadLine();
    }

    public static void ShowError(string title, string message) => ApplicationLog.WriteInfo(title + ": " + message);
}
