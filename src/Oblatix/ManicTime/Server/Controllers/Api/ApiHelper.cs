using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Controllers.Api;

public static class ApiHelper
{
    /// <summary>
    /// Browsers name themselves "Mozilla/…" in the User-Agent; curl and other API clients do not.
    /// </summary>
    public static bool IsNonBrowserRequest(HttpRequest request) =>
        !request.Headers.UserAgent.ToString().StartsWith("Mozilla/", StringComparison.OrdinalIgnoreCase);
}
