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

public class Uris(IHttpContextAccessor httpContextAccessor, IOptions<RopcgOptions> ropcgOptions) : IUris
{
    public string Token()
    {
        var request = httpContextAccessor.HttpContext!.Request;
        return $"{request.Scheme}://{request.Host}{request.PathBase}{ropcgOptions.Value.TokenPath}";
    }
}
