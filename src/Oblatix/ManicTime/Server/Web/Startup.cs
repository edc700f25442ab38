using Autofac;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Authentication;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// Built by ActivatorUtilities over the program's container, so its constructor arguments come from
/// there.
/// </summary>
public class Startup
{
    /// <summary>
    /// Where a client signs in with user name and password for its token.
    /// </summary>
    public const string TokenPath = "/api/token";

    private readonly IContainer _container;
    private readonly GlobalAppSettings _appSettings;

    public Startup(IContainer container, GlobalAppSettings appSettings)
    {
        _container = container;
        _appSettings = appSettings;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddControllers().AddNewtonsoftJson();
        services.AddHttpContextAccessor();
        services.Configure<RopcgOptions>(options => options.TokenPath = TokenPath);
        services.AddAuthentication(ServerAuthenticationSchemes.OAuth)
            .AddScheme<RopcgAuthenticationOptions, RopcgAuthenticationHandler>(ServerAuthenticationSchemes.OAuth, null);
        services.AddAuthorization();
        services.AddContainerKeyRepository(_container);
        // Adaptive sampling is off; the sampling settings are read from "appInsights.sampling"
        // instead.
        services.AddApplicationInsightsTelemetry(options => options.EnableAdaptiveSampling = false);
        // A missing or null "appInsights.sampling" falls back to the default settings.
        services.AddSingleton(Options.Create(_appSettings.GetSnapshot().Get<AppInsightsSamplingSettings>("appInsights.sampling") ?? new AppInsightsSamplingSettings()));
    }

    /// <summary>
    /// Order matters. The two Ropcg middlewares run ahead of routing, and the earlier one wraps the
    /// later. UserContextMiddleware sits after authentication so it sees the signed-in user, and
    /// before authorization.
    /// </summary>
    public void Configure(IApplicationBuilder app)
    {
        app.UseMiddleware<RopcgResponseMiddleware>();
        app.UseMiddleware<RopcgMiddleware>();
        app.ConfigureAppInsights();
        app.UseRouting();
        app.UseAuthentication();
        app.UseUiRequestsAuthentication();
        app.UseMiddleware<UserContextMiddleware>();
        app.UseAuthorization();
        app.UseEndpoints(endpoints =>
        {
            endpoints.MapControllers();
            endpoints.MapUiRequests();
        });
    }
}
