using Autofac;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;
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
    /// Starts the server on this data folder, makes the calls against its URL and stops it.
    /// </summary>
    public async Task RunServerAsync(Func<string, Task> calls)
    {
        var controller = CreateController();
        var url = controller.Start(CancellationToken.None);
        try
        {
            await calls(url);
        }
        finally
        {
            controller.Stop("test");
        }
    }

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

    /// <summary>
    /// Stores a user of the server's own accounts as the user service leaves an unlocked one, with
    /// a role granting it the operations given.
    /// </summary>
    public async Task<ServerUser> AddUserAsync(string username, string password, params Operation[] operations)
    {
        var user = await Get<IUserDatabase>().SaveAsync(
            ServerUser.CreateNew("ManicTime", username, username, username)
                .Unlock(Get<PasswordHasher>().HashPassword(password), TripleDesKeyring.EncryptString("token-" + username), TripleDesKeyring.EncryptString("cookie")),
            CancellationToken.None);
        await Get<ServerRoleDatabase>().SaveAsync(new ServerRole(user.UserId, "Role of " + username, new[] { user.UserId }, operations), CancellationToken.None);
        return user;
    }

    /// <summary>
    /// Runs the code in the user's context, as a request of that user does.
    /// </summary>
    public async Task<T> AsUserAsync<T>(ServerUser user, Func<Task<T>> action)
    {
        var token = await Get<ServerRoleDatabase>().GetAuthorizationTokenAsync(user.UserId, CancellationToken.None);
        using (Get<IUserContextScopeFactory>().Create(new UserContext(user, token, SettingsScopes.User(user.UserId))))
            return await action();
    }

    public void Dispose()
    {
        if (Services != null)
        {
            Services.GetRequiredService<StartupServiceController>().StopAllServicesAsync(TimeSpan.FromSeconds(10), CancellationToken.None).GetAwaiter().GetResult();
            ((IDisposable)Services).Dispose();
        }
    }
}
