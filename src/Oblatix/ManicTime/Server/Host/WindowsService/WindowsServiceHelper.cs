using System.Runtime.Versioning;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Host.WindowsService;

public static class WindowsServiceHelper
{
    public const string ServiceName = "TimeTrackingServer";

    /// <summary>
    /// Runs where the server is a Windows service; the service name is fixed, so nothing is read
    /// from the settings yet.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static void Initialize(GlobalAppSettings appSettings)
    {
    }
}
