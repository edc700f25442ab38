/*
 * Stores ASP.NET Core data protection key XML as encrypted files in a "DataProtection" folder
 * under the configured data directory. StoreElement checks the friendly name, creates the folder,
 * encrypts the element with AesXmlProtector and writes it as "<friendlyName>.keyring.bin".
 * GetAllElements lists those files and decrypts each one through ReadKeyRing, leaving out any that
 * fail. The folder path is worked out again on every call from the current settings, so nothing is
 * cached between calls.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Logging;

internal class DataProtectionKeyRepository : IXmlRepository
{
    private readonly IGlobalAppSettingsSnapshot _globalSettings;
    private readonly ILogger _logger;

    public DataProtectionKeyRepository(IGlobalAppSettingsSnapshot globalSettings, ILoggerFactory loggerFactory)
    {
        _globalSettings = globalSettings;
        // Log entries are written under the ManicTimeAuthenticationModule category, not under this
        // class.
        _logger = loggerFactory.CreateLogger<ManicTimeAuthenticationModule>();
    }

    public IReadOnlyCollection<XElement> GetAllElements()
    {
        var dataDir = GetDataDir();
        if (!dataDir.Exists)
        {
            // A missing folder means no keys have been stored yet. Reading does not create the
            // folder; only StoreElement does.
            return Array.Empty<XElement>();
        }

        // Files are stored as ".keyring.bin", the pattern that is listed. Unreadable files come back
        // as null and are dropped.
        return dataDir
            .EnumerateFileSystemInfos("*.keyring.bin", SearchOption.TopDirectoryOnly)
            .Select(ReadKeyRing)
            .Where(x => x != null)
            .Cast<XElement>()
            .ToArray();
    }

    public void StoreElement(XElement element, string friendlyName)
    {
        if (element is null)
        {
            throw new ArgumentNullException(nameof(element));
        }

        // Only ASCII letters, digits, '-' and '_' are allowed, so the name cannot hold separators
        // or dots that would move the file out of the folder. For example "key-1a" becomes
        // "key-1a.keyring.bin", while "../x", null and "" are rejected.
        if (string.IsNullOrEmpty(friendlyName)
            || !friendlyName.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_'))
        {
            throw new InvalidOperationException($"Invalid friendly name '{friendlyName}'.");
        }

        var dataDir = GetDataDir();
        var fileName = Path.Combine(dataDir.FullName, friendlyName + ".keyring.bin");
        // The folder is created only just before the first write, and this call does nothing when
        // the folder already exists.
        dataDir.Create();

        _logger.LogInformation($"Saving '{friendlyName}' key to {fileName}");

        var bytes = AesXmlProtector.EncryptXml(element);
        // A second store under the same friendly name overwrites the earlier file.
        File.WriteAllBytes(fileName, bytes);
    }

    private XElement? ReadKeyRing(string file)
    {
        try
        {
            var bytes = File.ReadAllBytes(file);
            return AesXmlProtector.DecryptXml(bytes);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unable to read {File} keyring.", file);
            // A keyring that was read but cannot be decrypted is deleted, so the same failure is
            // logged once and not on every later read. One that could not be read is kept.
            if (ex is not IOException and not UnauthorizedAccessException)
                File.Delete(file);

            return null;
        }
    }

    private DirectoryInfo GetDataDir() => new(Path.Combine(_globalSettings.DataDir(), "DataProtection"));

    /// <summary>
    /// Adapts the listed FileSystemInfo entries to the string-path overload so it can be used as a
    /// method group in Select.
    /// </summary>
    private XElement? ReadKeyRing(FileSystemInfo file) => ReadKeyRing(file.FullName);
}
