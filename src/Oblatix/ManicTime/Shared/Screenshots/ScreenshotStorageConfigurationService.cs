namespace Oblatix.ManicTime.Shared.Screenshots;

public static class ScreenshotStorageConfigurationService
{
    /// <summary>
    /// The screenshot store; "LocalDisk" keeps screenshots in folders on this machine.
    /// </summary>
    public static string DefaultProviderName { get; set; }
}
