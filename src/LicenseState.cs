using Oblatix.ManicTime.Shared.AppSettings;

internal enum LicenseKind
{
    Trial,
    License
}

/// <summary>
/// The license the server is given: the trial, or a name and a key.
/// </summary>
internal record LicenseKey(LicenseKind Kind, string Name, string Code)
{
    public static readonly LicenseKey Empty = new(LicenseKind.Trial, null, null);

    public static LicenseKey Create(string name, string key) => new(LicenseKind.License, name, key);
}

/// <summary>
/// The license in force: the trial, or a saved key with the data that validated it.
/// </summary>
internal record LicenseInfo(LicenseKey SubscriptionProduct, SearchCriteria FixedQuantity)
{
    public LicenseTerms License { get; } = new(SubscriptionProduct.Kind, SubscriptionProduct.Name, FixedQuantity.PageCount);

    public LicenseStatus Status { get; } = new(FixedQuantity.IsEnabled);
}

internal record LicenseTerms(LicenseKind Type, string ApplicationInstallId, int? MaxUsers);

internal record LicenseStatus(bool IsExpired);

/// <summary>
/// Keeps the license in the global settings.
/// </summary>
internal class LicenseWriter
{
    internal const string SettingsKey = "license";

    private readonly GlobalAppSettings _appSettings;

    public LicenseWriter(GlobalAppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    public async Task SaveAsync(LicenseKey licenseKey, CancellationToken cancellationToken)
    {
        using var updater = await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        updater.Set(SettingsKey, licenseKey);
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}

internal class LicenseResolver
{
    private readonly GlobalAppSettings _appSettings;
    private readonly LicenseDataProvider _licenseDataProvider;

    public LicenseResolver(GlobalAppSettings appSettings, LicenseDataProvider licenseDataProvider)
    {
        _appSettings = appSettings;
        _licenseDataProvider = licenseDataProvider;
    }

    /// <summary>
    /// The trial, a saved key that validates, or null.
    /// </summary>
    public LicenseInfo GetLicense()
    {
        var licenseKey = _appSettings.GetSnapshot(null, false).Get<LicenseKey>(LicenseWriter.SettingsKey);
        if (licenseKey == null)
            return null;
        if (licenseKey.Kind == LicenseKind.Trial)
            return new LicenseInfo(licenseKey, new SearchCriteria(false, null, null, null));

        var data = _licenseDataProvider.GetValidatedKeyData(licenseKey.Name, licenseKey.Code);
        return data == null ? null : new LicenseInfo(licenseKey, data);
    }
}
