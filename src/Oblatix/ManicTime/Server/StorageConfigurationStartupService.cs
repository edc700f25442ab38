using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Opens the document store that DefaultProviderName names and reads the stored settings from it.
/// </summary>
public class StorageConfigurationStartupService : IStartupService
{
    private readonly DocumentDatabase _documentDatabase;
    private readonly GlobalAppSettings _appSettings;

    public StorageConfigurationStartupService(DocumentDatabase documentDatabase, GlobalAppSettings appSettings)
    {
        _documentDatabase = documentDatabase;
        _appSettings = appSettings;
    }

    /// <summary>
    /// Must be set to "SQLite", exact case, before DocumentDatabase is first resolved.
    /// </summary>
    public static string DefaultProviderName { get; set; }

    /// <summary>
    /// Any other value, including null, throws NotSupportedException; the file is
    /// TimeTrackingServer.sqlite in the data directory.
    /// </summary>
    public static DocumentDatabase OpenDatabase(IGlobalAppSettingsSnapshot appSettings) => DefaultProviderName == "SQLite"
        ? new DocumentDatabase(Path.Combine(appSettings.DataDir(), "TimeTrackingServer.sqlite"))
        : throw new NotSupportedException("Storage provider " + DefaultProviderName + " is not supported.");

    /// <summary>
    /// Only attaches the settings source; the database was already opened when this service was
    /// constructed.
    /// </summary>
    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        _appSettings.AttachSource(_documentDatabase);
        return Task.FromResult(StartupServiceStartResult.Started);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
