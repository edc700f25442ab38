internal partial class FileLicenseProvider : System.ComponentModel.LicenseProvider
{
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    /// <summary>
    /// Thirty-two characters, one per five-bit value.
    /// </summary>
    private const string KeyAlphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    /// <summary>
    /// Static DES key shared by every instance and by FillRecordHashes; encryption and decryption
    /// only agree while it stays the same.
    /// </summary>
    private static byte[] s_key;
    private static byte[] s_iv;
    /// <summary>
    /// Static record shared by all instances. Activate replaces it, and LogError reads its Title
    /// for message captions.
    /// </summary>
    private static ConfigEntry s_currentRecord;
    public FileLicenseProvider(Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger(ResourceStrings.GetString(10695));
    }
    /// <summary>
    /// Loads a fresh configuration entry and only then publishes it, so a Load that throws leaves
    /// the previous record in place.
    /// </summary>
    public static void Activate(string configPath)
    {
        ConfigEntry entry = new ConfigEntry();
        entry.Load(configPath);
        s_currentRecord = entry;
    }
    public static ConfigEntry CurrentRecord
    {
        get
        {
            return s_currentRecord;
        }
        set
        {
            s_currentRecord = value;
        }
    }
    /// <summary>
    /// Requires an entry and its Description; a null data string is treated as empty. The seed
    /// derives from Description and Level, and the data travels as UTF-8 bytes.
    /// </summary>
    public virtual string CreateLicenseKey(ConfigEntry entry, string data, int count)
    {
        if ((entry == null ? 0 : 1) == 0)
        {
            throw new System.ArgumentNullException(ResourceStrings.GetString(10548));
        }
        if ((entry.Description == null ? 0 : 1) == 0)
        {
            throw new System.InvalidOperationException(ResourceStrings.GetString(10497));
        }
        if ((data == null ? 0 : 1) == 0)
        {
            data = "";
        }
        byte[] seed = BuildKeySeed(entry.Description, entry.Level);
        byte[] payload = System.Text.Encoding.UTF8.GetBytes(data);
        return ComposeLicenseKey(entry, seed, payload, count);
    }
    /// <summary>
    /// Returns only what ParseLicense writes to the ref key; the parsed license object is
    /// discarded.
    /// </summary>
    public virtual string ReadLicenseKey(string licenseKey)
    {
        string key = null;
        ParseLicense(licenseKey, (System.ComponentModel.LicenseUsageMode)ResourceArrays.GetInt(2), ResourceArrays.GetInt(2) != 0, ref key);
        return key;
    }
    /// <summary>
    /// The file name is built from the type, so a null type fails in GetLicenseFilePath.
    /// </summary>
    public virtual void SaveLicense(System.Type type, ManagedLicense license)
    {
        if ((license == null ? 0 : 1) == 0)
        {
            throw new System.ArgumentNullException(ResourceStrings.GetString(10621));
        }
        string path = GetLicenseFilePath(System.ComponentModel.LicenseManager.CurrentContext, type);
        WriteKeyFile(path, license.LicenseKey);
    }
    /// <summary>
    /// Persists the key to the per-type file only when the lookup succeeds, so an invalid key never
    /// overwrites a stored one.
    /// </summary>
    public virtual ManagedLicense LoadLicense(System.Type type, string licenseKey)
    {
        ManagedLicense license = FindLicense(licenseKey);
        if (license != null)
        {
            SaveLicense(type, license);
        }
        return license;
    }
    /// <summary>
    /// Writes under the storage directory for the current context with no type, using the caller's
    /// file name.
    /// </summary>
    public virtual void SaveLicenseFile(string fileName, ManagedLicense license)
    {
        if ((license == null ? 0 : 1) == 0)
        {
            throw new System.ArgumentNullException(ResourceStrings.GetString(10613));
        }
        string directory = GetStoragePath(System.ComponentModel.LicenseManager.CurrentContext, null);
        string path = System.IO.Path.Combine(directory, fileName);
        WriteKeyFile(path, license.LicenseKey);
    }
    public virtual ManagedLicense LoadLicenseFile(string fileName, string licenseKey)
    {
        ManagedLicense license = FindLicense(licenseKey);
        if (license != null)
        {
            SaveLicenseFile(fileName, license);
        }
        return license;
    }
    public virtual void DeleteLicense(System.Type type)
    {
        string path = GetLicenseFilePath(System.ComponentModel.LicenseManager.CurrentContext, type);
        CryptoXmlHelper.DeleteFile(path);
    }
    public virtual void DeleteLicenseFile(string fileName)
    {
        string directory = GetStoragePath(System.ComponentModel.LicenseManager.CurrentContext, null);
        string path = System.IO.Path.Combine(directory, fileName);
        CryptoXmlHelper.DeleteFile(path);
    }
    /// <summary>
    /// Parses against the usage mode of the current LicenseManager context, unlike ReadLicenseKey,
    /// which passes a fixed mode.
    /// </summary>
    public ManagedLicense FindLicense(string licenseKey)
    {
        string key = null;
        return ParseLicense(licenseKey, System.ComponentModel.LicenseManager.CurrentContext.UsageMode, ResourceArrays.GetInt(0) != 0, ref key);
    }
    /// <summary>
    /// Order matters: the configuration must be active before the key is parsed.
    /// </summary>
    public ManagedLicense ActivateAndFind(string configPath, string licenseKey)
    {
        Activate(configPath);
        return FindLicense(licenseKey);
    }
    /// <summary>
    /// Reads only the first line of the named file; a missing file gives a null key, which is
    /// passed to FindLicense unchanged.
    /// </summary>
    public virtual ManagedLicense GetLicense(string fileName)
    {
        string directory = GetStoragePath(System.ComponentModel.LicenseManager.CurrentContext, null);
        string path = System.IO.Path.Combine(directory, fileName);
        string licenseKey = ReadKeyFile(path);
        return FindLicense(licenseKey);
    }
    public ManagedLicense ActivateAndGetLicense(string configPath, string fileName)
    {
        Activate(configPath);
        return GetLicense(fileName);
    }
    /// <summary>
    /// At run time the key saved in the context is tried first, with any exception ignored, and the
    /// per-type file is the fallback. A missing license throws LicenseException only when
    /// allowExceptions is set; otherwise null is returned.
    /// </summary>
    public override System.ComponentModel.License GetLicense(System.ComponentModel.LicenseContext context, System.Type type, object instance, bool allowExceptions)
    {
        ManagedLicense license = null;
        if (context.UsageMode == System.ComponentModel.LicenseUsageMode.Runtime)
        {
            try
            {
                string savedKey = context.GetSavedLicenseKey(type, null);
                license = ParseLicense(savedKey, context, type);
            }
            catch
            {
            }
        }
        if ((license == null ? 0 : 1) == 0)
        {
            string fileKey = ReadKeyFile(GetLicenseFilePath(context, type));
            license = ParseLicense(fileKey, context, type);
        }
        if (license == null & allowExceptions)
        {
            throw new System.ComponentModel.LicenseException(type, instance, ResourceStrings.GetString(10573));
        }
        return license;
    }
    [System.ObsoleteAttribute("LicenseUtilities.GetSavedLicenseKey is obsolete on .net 5")]
    public virtual ManagedLicense GetLicense(System.ComponentModel.LicenseContext context, System.Reflection.Assembly resourceAssembly, System.Type type)
    {
        if (resourceAssembly == null)
        {
            return null;
        }
        string savedKey = CryptoXmlHelper.ReadSavedLicenseKey(resourceAssembly, type);
        return ParseLicense(savedKey, context, type);
    }
    /// <summary>
    /// Encrypts the whole buffer in one final block with the shared DES key and IV, then encodes it
    /// as Base32 in the given mode. DecryptFromBase32 must use the same mode to reverse it.
    /// </summary>
    protected internal virtual string EncryptToBase32(byte[] data, ConfigMode mode)
    {
        System.Security.Cryptography.DES des = System.Security.Cryptography.DES.Create();
        des.Key = s_key;
        des.IV = s_iv;
        byte[] encrypted = des.CreateEncryptor().TransformFinalBlock(data, ResourceArrays.GetInt(0), data.Length);
        return CryptoXmlHelper.EncodeBase32(encrypted, mode);
    }
    /// <summary>
    /// Reverses EncryptToBase32: decodes the Base32 text, then decrypts with the same static key
    /// and IV.
    /// </summary>
    protected internal virtual byte[] DecryptFromBase32(string text, ConfigMode mode)
    {
        System.Security.Cryptography.DES des = default;
        byte[] encrypted = CryptoXmlHelper.DecodeBase32(text, mode);
        des = System.Security.Cryptography.DES.Create();
        des.Key = s_key;
        des.IV = s_iv;
        return des.CreateDecryptor().TransformFinalBlock(encrypted, ResourceArrays.GetInt(0), encrypted.Length);
    }
    /// <summary>
    /// Only arrays of one exact length are copied into a larger zero-filled buffer. Any other
    /// length is returned as the same array, not a copy.
    /// </summary>
    private static byte[] PadKeyBytes(byte[] keyBytes)
    {
        byte[] padded = default;
        if (keyBytes.Length == ResourceArrays.GetInt(7))
        {
            padded = new byte[CryptoXmlHelper.GetPaddedLength(ResourceArrays.GetInt(16))];
            System.Array.Copy(keyBytes, ResourceArrays.GetInt(0), padded, ResourceArrays.GetInt(0), keyBytes.Length);
            return padded;
        }
        return keyBytes;
    }
    /// <summary>
    /// Derives both protected values of an entry from its Description and Level. KeyData holds the
    /// padded seed, and SecretData holds the leading Level bytes of that seed encrypted under the
    /// static key.
    /// </summary>
    internal static void FillRecordHashes(ConfigEntry entry)
    {
        byte[] seed = PadKeyBytes(BuildKeySeed(entry.Description, entry.Level));
        entry.KeyData = CryptoXmlHelper.Protect(entry.SigningProvider, seed);
        // The IV is the leading seed bytes followed by zeros, so two entries whose seeds start
        // alike get the same IV.
        byte[] iv = new byte[CryptoXmlHelper.GetPaddedLength(ResourceArrays.GetInt(16))];
        System.Array.Copy(seed, ResourceArrays.GetInt(0), iv, ResourceArrays.GetInt(0), ResourceArrays.GetInt(7));
        System.Security.Cryptography.DES des = System.Security.Cryptography.DES.Create();
        des.Key = s_key;
        des.IV = iv;
        byte[] encrypted = des.CreateEncryptor().TransformFinalBlock(seed, ResourceArrays.GetInt(0), seed.Length);
        byte[] secret = new byte[CryptoXmlHelper.GetPaddedLength(entry.Level)];
        // Copies entry.Level bytes, so a Level larger than the ciphertext makes Array.Copy throw.
        System.Array.Copy(encrypted, ResourceArrays.GetInt(0), secret, ResourceArrays.GetInt(0), entry.Level);
        secret = PadKeyBytes(secret);
        entry.SecretData = CryptoXmlHelper.Protect(entry.SigningProvider, secret);
    }
    /// <summary>
    /// Returns the first line only, or null when the file does not exist. When ContinueOnError is
    /// set, read errors are shown through LogError and also yield null; otherwise they are
    /// rethrown.
    /// </summary>
    protected virtual string ReadKeyFile(string path)
    {
        System.IO.StreamReader reader = default;
        string line = null;
        System.IO.Stream stream;
        try
        {
            if (System.IO.File.Exists(path))
            {
                stream = new System.IO.FileStream(path, (System.IO.FileMode)ResourceArrays.GetInt(20), (System.IO.FileAccess)ResourceArrays.GetInt(2), (System.IO.FileShare)ResourceArrays.GetInt(2));
                reader = new System.IO.StreamReader(stream);
                line = reader.ReadLine();
                reader.Close();
            }
        }
        catch (System.Exception ex)
        {
            // Rethrows with the original stack when errors are not to be swallowed.
            if ((!CryptoXmlHelper.ContinueOnError ? 0 : 1) == 0)
            {
                throw;
            }
            string message = string.Format(LogMessages.ReadFailureFormat, ex.Message, path);
            LogError(LogMessages.ReadFailureTitle, message);
        }
        return line;
    }
    /// <summary>
    /// Creates the target directory first, then writes the key followed by a newline. Write errors
    /// follow the same ContinueOnError rule as ReadKeyFile.
    /// </summary>
    protected virtual void WriteKeyFile(string path, string licenseKey)
    {
        System.IO.Stream stream = default;
        System.IO.StreamWriter writer = default;
        try
        {
            string directory = System.IO.Path.GetDirectoryName(path);
            if (!System.IO.Directory.Exists(directory))
            {
                System.IO.Directory.CreateDirectory(directory);
            }
            stream = new System.IO.FileStream(path, (System.IO.FileMode)ResourceArrays.GetInt(18), (System.IO.FileAccess)ResourceArrays.GetInt(18), (System.IO.FileShare)ResourceArrays.GetInt(0));
            writer = new System.IO.StreamWriter(stream);
            writer.WriteLine(licenseKey);
            writer.Close();
        }
        catch (System.Exception ex)
        {
            if ((!CryptoXmlHelper.ContinueOnError ? 0 : 1) == 0)
            {
                throw;
            }
            string message = string.Format(LogMessages.WriteFailureFormat, ex.Message, path);
            LogError(LogMessages.WriteFailureTitle, message);
        }
    }
    protected virtual string GetStoragePath(System.ComponentModel.LicenseContext context, System.Type type)
    {
        return CryptoXmlHelper.GetLicenseDirectory(context, type);
    }
    /// <summary>
    /// Combines the storage directory with the type's full name through a resource format string,
    /// so type must not be null.
    /// </summary>
    protected virtual string GetLicenseFilePath(System.ComponentModel.LicenseContext context, System.Type type)
    {
        string directory = GetStoragePath(context, type);
        return string.Format(ResourceStrings.GetString(10322), directory, type.FullName);
    }
    protected virtual void LogError(string titleFormat, string message)
    {
        // The caption uses the active record's title when one has been activated, else the default
        // name.
        string appName = (s_currentRecord == null ? 0 : 1) != 0 ? s_currentRecord.Title : LogMessages.DefaultAppName;
        CryptoXmlHelper.ShowError(string.Format(titleFormat, appName), message);
    }
}
/// <summary>
/// Text for the file-error messages; every entry starts as an empty string and, being a public
/// non-readonly static field, can be reassigned at run time.
/// </summary>
internal static class LogMessages
{
    public static string ReadFailureFormat;
    public static string ReadFailureTitle;
    public static string WarningTitle;
    public static string InfoTitle;
    public static string DefaultAppName;
    public static string WriteFailureFormat;
    public static string WriteFailureTitle;
    static LogMessages()
    {
        ReadFailureFormat = string.Empty;
        ReadFailureTitle = string.Empty;
        WarningTitle = string.Empty;
        InfoTitle = string.Empty;
        DefaultAppName = string.Empty;
        WriteFailureFormat = string.Empty;
        WriteFailureTitle = string.Empty;
    }
}
