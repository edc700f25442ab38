using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// The folder that the server's files are kept in: the data folder of the settings.
/// </summary>
public static class FileServer
{
    public static string RootDir { get; private set; }

    public static void Initialize(GlobalAppSettings appSettings) => RootDir = appSettings.GetSnapshot().DataDir();
}
