using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;

namespace Oblatix.ManicTime.Server.Links;

public interface IUris
{
    /// <summary>
    /// The URL of the token path.
    /// </summary>
    string Token();
}

public class Uris : IUris
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IOptions<RopcgOptions> _ropcgOptions;

    public Uris(IHttpContextAccessor httpContextAccessor, IOptions<RopcgOptions> ropcgOptions)
    {
        _httpContextAccessor = httpContextAccessor;
        _ropcgOptions = ropcgOptions;
    }

    public string Token()
    {
        // Usable only during a request; with no HttpContext this throws.
        var request = _httpContextAccessor.HttpContext!.Request;
        // The parts are joined without separators, e.g. path base "/app" and token path "/token"
        // give ".../app/token".
        return $"{request.Scheme}://{request.Host}{request.PathBase}{_ropcgOptions.Value.TokenPath}";
    }
}
