/*
 * Gives UI requests a signed-in user. For paths under "/ui-api/requests" that arrive anonymous,
 * the middleware runs the default authentication scheme, adopts its principal on success, and then
 * always passes the request on. The filter later answers 401 to any caller who is still anonymous.
 */
using Microsoft.AspNetCore.Authentication;

namespace Oblatix.ManicTime.Server.Ui
{
    /// <summary>
    /// Authenticates a UI request that authentication left anonymous with the server's scheme.
    /// </summary>
    public class UiRequestAuthenticationMiddleware
    {
        private readonly RequestDelegate _next;

        public UiRequestAuthenticationMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            // Other paths, and users who are already signed in, are left untouched, so they are
            // not authenticated a second time.
            if (context.Request.Path.StartsWithSegments("/ui-api/requests") && context.User.Identity?.IsAuthenticated != true)
            {
                var result = await context.AuthenticateAsync();
                // On failure the user stays anonymous and the request still goes on; the filter
                // turns it away.
                if (result.Succeeded)
                    context.User = result.Principal;
            }
            await _next(context);
        }
    }

    /// <summary>
    /// Lets only signed-in callers make UI requests.
    /// </summary>
    public class UiRequestAuthorizationFilter : IEndpointFilter
    {
        public ValueTask<object> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next) =>
            context.HttpContext.User.Identity?.IsAuthenticated == true ? next(context) : ValueTask.FromResult<object>(Results.Unauthorized());
    }
}
