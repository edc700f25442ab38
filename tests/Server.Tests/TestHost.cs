using Autofac;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Runtime;
using Oblatix.ManicTime.Shared.StartupServices;
using Server.Shell;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests;

/// <summary>
/// A data folder of its own for each test, with the settings, log and container the program builds
/// on it.
/// </summary>
public sealed class TestHost : IDisposable
{
    public TestHost(string dataDir = null)
    {
        DataDir = dataDir ?? Directory.CreateTempSubdirectory("server-tests").FullName;
        var defaults = GlobalAppSettings.LoadDefaults();
        defaults.Set("dataDir", DataDir);
        defaults.Set("logsDir", Path.Combine(DataDir, "Logs"));
        defaults.Set("url", "http://127.0.0.1:0");
        Settings = new GlobalAppSettings(defaults);
        FileLoggerWriter = new FileLoggerWriter(Settings.GetSnapshot().LogsDir());
        ApplicationLog.Initialize(FileLoggerWriter);
        CryptoBootstrap.InitializeKey();
        CryptoBootstrap.InitializeIv();
        StorageConfigurationStartupService.DefaultProviderName = "SQLite";
        RuntimeContext = new ServerRuntimeContext(new ServerStartupArguments());
    }

    public string DataDir { get; }
    public GlobalAppSettings Settings { get; }
    public FileLoggerWriter FileLoggerWriter { get; }
    public ServerRuntimeContext RuntimeContext { get; }
    public IServiceProvider Services { get; private set; }

    public WebHostController CreateController() => new(Settings, FileLoggerWriter, () => RuntimeContext.AppTime, RuntimeContext);

    /// <summary>
    /// The program's container with its startup services started, without the web host.
    /// </summary>
    public IServiceProvider StartContainer()
    {
        Services = AutofacConfiguratorFactory.Create(Settings, RuntimeContext.StartupArguments, RuntimeContext).Configure();
        Services.GetRequiredService<StartupServiceController>().StartAllServicesAsync(CancellationToken.None).GetAwaiter().GetResult();
        return Services;
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public void Dispose()
    {
        if (Services != null)
        {
            Services.GetRequiredService<StartupServiceController>().StopAllServicesAsync(TimeSpan.FromSeconds(10), CancellationToken.None).GetAwaiter().GetResult();
            ((IDisposable)Services).Dispose();
        }
    }
}
