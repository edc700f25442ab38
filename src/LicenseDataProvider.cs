using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

/// <summary>
/// Validates a license name and key.
/// </summary>
internal interface LicenseDataProvider
{
    SearchCriteria GetLicenseStatus(string installationId, string licenseKey);
}

internal static class LicenseDataProviderExtensions
{
    /// <summary>
    /// The data of a key that is valid for the name, or null when the key cannot be parsed or
    /// verified; only a platform without SHA-1 signatures throws.
    /// </summary>
    public static SearchCriteria GetValidatedKeyData(this LicenseDataProvider provider, string name, string key)
    {
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(key))
            return null;
        try
        {
            return provider.GetLicenseStatus(name, key);
        }
        catch (Exception e) when (e is not SHA1EncryptionNotSupportedException)
        {
            return null;
        }
    }
}

/// <summary>
/// The data of a validated key: whether it has expired, its expiry date, its seat count and the
/// hash of the key.
/// </summary>
internal class SearchCriteria
{
    /// <summary>
    /// True when the key has expired.
    /// </summary>
    public bool IsEnabled { get; }
    public DateOnly? StartDate { get; }
    public int? PageCount { get; }
    public string Title { get; }

    public SearchCriteria(bool isEnabled, DateOnly? startDate, int? pageCount, string title)
    {
        IsEnabled = isEnabled;
        StartDate = startDate;
        PageCount = pageCount;
        Title = title;
    }
}
