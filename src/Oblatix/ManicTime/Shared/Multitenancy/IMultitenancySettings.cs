using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Multitenancy;

public interface IMultitenancySettings
{
    bool Enabled { get; }
}

public class MultitenancySettings : IMultitenancySettings
{
    private readonly GlobalAppSettings _appSettings;

    public MultitenancySettings(GlobalAppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    /// <summary>
    /// Read from a fresh snapshot on each call, so a changed setting shows without restart.
    /// </summary>
    public bool Enabled => _appSettings.GetSnapshot().MultitenancyEnabled();
}
