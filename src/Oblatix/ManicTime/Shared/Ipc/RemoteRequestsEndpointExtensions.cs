using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;

namespace Oblatix.ManicTime.Shared.Ipc;

/// <summary>
/// Handles the remote requests of one name.
/// </summary>
public interface IRemoteRequestHandler
{
    string Name { get; }

    Task<IResult> HandleAsync(HttpContext context);
}

public static class RemoteRequestsEndpointExtensions
{
    /// <summary>
    /// Hands a request "{pattern}/{name}" to the handler registered for the name; 404 when there is
    /// none.
    /// </summary>
    public static RouteHandlerBuilder MapRemoteRequests(this IEndpointRouteBuilder endpoints, string pattern) =>
        endpoints.MapPost(pattern + "/{name}", (string name, HttpContext context, IEnumerable<IRemoteRequestHandler> handlers) =>
            handlers.FirstOrDefault(a => a.Name == name)?.HandleAsync(context) ?? Task.FromResult(Results.NotFound()));
}
