using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Opens the document store that DefaultProviderName names and reads the stored settings from it.
/// </summary>
public class StorageConfigurationStartupService(DocumentDatabase documentDatabase, GlobalAppSettings appSettings) : IStartupService
{
    public static string DefaultProviderName { get; set; }

    public static DocumentDatabase OpenDatabase(IGlobalAppSettingsSnapshot appSettings) => DefaultProviderName == "SQLite"
        ? new DocumentDatabase(Path.Combine(appSettings.DataDir(), "ManicTimeServer.sqlite"))
        : throw new NotSupportedException("Storage provider " + DefaultProviderName + " is not supported.");

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        appSettings.AttachSource(documentDatabase);
        return Task.FromResult(StartupServiceStartResult.Started);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
