using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>
/// The screenshot settings, kept under "screenshots"; a null Dir is the default folder.
/// </summary>
public record ScreenshotsSettings(bool Enabled, string Dir, int? KeepSizeMegabytes, int? KeepDays, bool Upload);

public static class ScreenshotsSettingsExtensions
{
    private const string Key = "screenshots";

    /// <summary>
    /// A missing or null "screenshots" means everything off and no limits.
    /// </summary>
    public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<ScreenshotsSettings>(Key) ?? new ScreenshotsSettings(false, null, null, null, false);

    public static void SetScreenshotsSettings(this GlobalAppSettingsUpdater updater, ScreenshotsSettings settings) => updater.Set(Key, settings);

    /// <summary>
    /// Writes only "screenshots.enabled", leaving the other values as they are.
    /// </summary>
    public static void SetScreenshotsEnabled(this GlobalAppSettingsUpdater updater, bool enabled) => updater.Set(Key + ".enabled", enabled);
}
