using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Authentication;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;

namespace Oblatix.ManicTime.Server.Web;

public class Startup
{
    /// <summary>
    /// Where a client signs in with user name and password for its token.
    /// </summary>
    public const string TokenPath = "/api/token";

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddControllers().AddNewtonsoftJson();
        services.AddHttpContextAccessor();
        services.Configure<RopcgOptions>(options => options.TokenPath = TokenPath);
        services.AddAuthentication(ServerAuthenticationSchemes.OAuth)
            .AddScheme<RopcgAuthenticationOptions, RopcgAuthenticationHandler>(ServerAuthenticationSchemes.OAuth, null);
        services.AddAuthorization();
    }

    public void Configure(IApplicationBuilder app)
    {
        app.UseMiddleware<RopcgResponseMiddleware>();
        app.UseMiddleware<RopcgMiddleware>();
        app.UseRouting();
        app.UseAuthentication();
        app.UseMiddleware<UserContextMiddleware>();
        app.UseAuthorization();
        app.UseEndpoints(endpoints => endpoints.MapControllers());
    }
}
