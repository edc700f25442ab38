using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots;

namespace Oblatix.ManicTime.Server.Screenshots;

public class ScreenshotsDiagnosticsService
{
    private readonly GlobalAppSettings _appSettings;

    public ScreenshotsDiagnosticsService(GlobalAppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    /// <summary>
    /// Removes the user's folder from the local-disk screenshot store.
    /// </summary>
    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        // userId is used as a folder name directly under the local-disk screenshot directory.
        var userDir = Path.Combine(ScreenshotStorageConfigurationService.GetLocalDiskDir(_appSettings.GetSnapshot()), userId);
        // A missing folder is not an error; nothing is deleted.
        if (Directory.Exists(userDir))
            Directory.Delete(userDir, true);
        return Task.CompletedTask;
    }
}
