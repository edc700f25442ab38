using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Multitenancy;

public interface IMultitenancySettings
{
    bool Enabled { get; }
}

public class MultitenancySettings(GlobalAppSettings appSettings) : IMultitenancySettings
{
    public bool Enabled => appSettings.GetSnapshot().MultitenancyEnabled();
}
