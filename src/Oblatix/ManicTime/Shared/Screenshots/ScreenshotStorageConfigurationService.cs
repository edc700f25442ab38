using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Screenshots;

public static class ScreenshotStorageConfigurationService
{
    /// <summary>
    /// The screenshot store; "LocalDisk" keeps screenshots in folders on this machine.
    /// </summary>
    public static string DefaultProviderName { get; set; }

    /// <summary>
    /// The folder of the local-disk store: the screenshot settings' folder, else "Screenshots" in
    /// the data folder; each user has a folder in it named by its id.
    /// </summary>
    public static string GetLocalDiskDir(IGlobalAppSettingsSnapshot appSettings) =>
        appSettings.Get<string>("screenshots.dir") ?? Path.Combine(appSettings.DataDir(), "Screenshots");
}
