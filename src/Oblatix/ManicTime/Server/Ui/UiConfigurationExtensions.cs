using Oblatix.ManicTime.Shared.Ipc;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Oblatix.ManicTime.Server.Ui
{
	public static class UiConfigurationExtensions
	{
		/// <summary>
		/// When endpoint is not protected with authorization and request has openid connect token then UI
		/// framework will fail to authenticate that request is being made by anonymous user.
		/// </summary>
		public static IApplicationBuilder UseUiRequestsAuthentication(this IApplicationBuilder app)
		{
			return app.UseMiddleware<UiRequestAuthenticationMiddleware>();
		}

		public static RouteHandlerBuilder MapUiRequests(this IEndpointRouteBuilder endpoints)
		{
			// Every UI remote request under "ui-api/requests" passes UiRequestAuthorizationFilter
			// before it is handled.
			return endpoints.MapRemoteRequests("ui-api/requests").AddEndpointFilter<UiRequestAuthorizationFilter>();
		}
	}
}
