using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// An ASP.NET Core host on Kestrel whose services live in a child lifetime scope of the program's
/// container. The startup services start with it.
/// </summary>
public class KestrelWebHost : IWebHost, IDisposable
{
    private readonly ILifetimeScope _lifetimeScope;
    private readonly GlobalAppSettings _appSettings;
    private readonly StartupServiceController _startupServiceController;
    private IHostBuilder _hostBuilder;
    private IHost _host;

    public KestrelWebHost(ILifetimeScope lifetimeScope, GlobalAppSettings appSettings, StartupServiceController startupServiceController)
    {
        _lifetimeScope = lifetimeScope;
        _appSettings = appSettings;
        _startupServiceController = startupServiceController;
    }

    public string Url { get; private set; }

    /// <summary>
    /// Only builds the host; nothing listens until Start. Host services resolve from a child scope
    /// of the given lifetime scope, and TStartup is built from that scope so its constructor can
    /// take the program's registrations.
    /// </summary>
    public void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter) where TStartup : class
    {
        _hostBuilder = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(_lifetimeScope))
            .ConfigureLogging(logging => logging.ClearProviders().AddProvider(fileLoggerWriter))
            .ConfigureServices(services => services.AddMvcCore().ConfigureApplicationPartManager(manager =>
            {
                // This assembly comes first, then the extra ones. An assembly already registered
                // as a part is skipped, so no controller assembly is added twice.
                foreach (var assembly in additionalControllerAssemblies.Prepend(typeof(KestrelWebHost).Assembly))
                    if (!manager.ApplicationParts.OfType<AssemblyPart>().Any(a => a.Assembly == assembly))
                        manager.ApplicationParts.Add(new AssemblyPart(assembly));
            }))
            .ConfigureWebHost(web => web
                .UseKestrel()
                .UseUrls(_appSettings.GetSnapshot().Url())
                .UseStartup(_ => ActivatorUtilities.CreateInstance<TStartup>(new AutofacServiceProvider(_lifetimeScope))));
    }

    public bool Start()
    {
        // The startup services run before the host is built, so they are up before any request is
        // served. If one throws, Start fails before Kestrel binds.
        _startupServiceController.StartAllServicesAsync(CancellationToken.None).GetAwaiter().GetResult();
        _host = _hostBuilder.Build();
        _host.Start();
        // This is the address Kestrel actually bound, the first of them, not the configured "url"
        // string.
        Url = _host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        ApplicationLog.WriteInfo("Web host started: " + Url);
        return true;
    }

    public void Stop(string reason)
    {
        ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
        // _host is null when Start never reached Build, and then this does nothing. The startup
        // services are not stopped here.
        _host?.StopAsync().GetAwaiter().GetResult();
    }

    public void Dispose() => _host?.Dispose();
}
