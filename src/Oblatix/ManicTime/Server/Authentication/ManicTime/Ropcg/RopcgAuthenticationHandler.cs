/*
 * Authenticates non-browser requests from a bearer token in the Authorization header.
 * HandleAuthenticateAsync checks the header shape and extracts the token. CreateTicketAsync then
 * looks the user up in the shared UserCache and builds a principal carrying the user's name and
 * key. Browser requests get NoResult, so other schemes can handle them.
 */
using Oblatix.ManicTime.Server.Controllers.Api;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Users.Caching;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Security.Claims;
using System.Text.Encodings.Web;
using static Microsoft.Net.Http.Headers.HeaderNames;
namespace Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;

public class RopcgAuthenticationHandler : AuthenticationHandler<RopcgAuthenticationOptions>
{
    readonly UserCache _userCache;

    public RopcgAuthenticationHandler(
        UserCache userCache,
        IOptionsMonitor<RopcgAuthenticationOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder)
        : base(options, logger, encoder)
    {
        _userCache = userCache;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // Process non browser request.
        if (!ApiHelper.IsNonBrowserRequest(Request))
        {
            return AuthenticateResult.NoResult();
        }

        // Authentication without 401 caused by no WWW-Authenticate.
        string? authorizationHeader = Request.Headers[Authorization];
        // The Bearer WWW-Authenticate value is appended before any check, so every non-browser
        // response, whether success or failure, carries it; RopcgResponseMiddleware looks for
        // exactly this value on 401 responses.
        Response.Headers.Append(WWWAuthenticate, "Bearer");
        if (string.IsNullOrEmpty(authorizationHeader))
        {
            return AuthenticateResult.Fail("Authorization header is not present.");
        }
        if (!authorizationHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return AuthenticateResult.Fail("Invalid authorization header.");
        }

        // Read token from header.
        var token = authorizationHeader.Substring("Bearer ".Length).Trim();
        // Given "bearer  abc ", the case-insensitive prefix test passes and the token is "abc"; a
        // header of "Bearer " alone leaves an empty token and fails here.
        if (string.IsNullOrEmpty(token))
        {
            return AuthenticateResult.Fail("Invalid token.");
        }

        // Create ticket.
        var ticket = await CreateTicketAsync(token);
        if (ticket == null)
        {
            return AuthenticateResult.Fail("Invalid token.");
        }
        return AuthenticateResult.Success(ticket);
    }

    protected virtual async Task<AuthenticationTicket?> CreateTicketAsync(string? token)
    {
        // Find user by token.
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }
        // The presented token is passed through TripleDesKeyring.EncryptString, and that result,
        // not the raw token, is the cache lookup key.
        var foundUser = _userCache.GetByAccessToken(TripleDesKeyring.EncryptString(token));
        if (foundUser == null)
        {
            return null;
        }
        // A user with a non-null LockSecret is rejected in the same way as an unknown token.
        if (foundUser.LockSecret != null)
        {
            return null;
        }

        // Make claims.
        var claims = new List<Claim>
            {
                new Claim(ClaimTypes.Name, foundUser.Name),
                new Claim(ClaimTypes.NameIdentifier, foundUser.UserKey)
            };
        var identity = new ClaimsIdentity(claims, "Token");
        // The ticket is issued under the ServerAuthenticationSchemes.OAuth scheme name, not this
        // handler's own, and is neither persistent nor refreshable.
        var ticket = new AuthenticationTicket(new ClaimsPrincipal(identity), new AuthenticationProperties
        {
            IsPersistent = false,
            AllowRefresh = false
        }, ServerAuthenticationSchemes.OAuth);
        return await Task.FromResult(ticket);
    }
}
