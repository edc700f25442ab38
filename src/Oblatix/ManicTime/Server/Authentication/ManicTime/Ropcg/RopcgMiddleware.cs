/*
 * Serves the password-grant token endpoint. A form POST to the configured TokenPath with
 * grant_type=password, username and password is checked against the user database, and the user's
 * stored token is returned as JSON. Requests to any other path pass straight to the next
 * middleware. Each failure here is answered with 400 and an OAuth-style error code, and each
 * response written here carries a Bearer WWW-Authenticate header.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using static Microsoft.Net.Http.Headers.HeaderNames;
using static Oblatix.ManicTime.Shared.Http.MediaTypes;
namespace Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;
using PasswordGrantConstants = RopcgContants;

public class RopcgMiddleware
{
    readonly RequestDelegate _next;
    readonly RopcgOptions _options;

    public RopcgMiddleware(RequestDelegate next, IOptions<RopcgOptions> options)
    {
        _next = next;
        _options = options.Value;
    }

    public async Task Invoke(HttpContext context, IUserDatabase userDatabase, PasswordHasher passwordHasher)
    {
        // Process login only.
        if (!context.Request.Path.Equals(_options.TokenPath, StringComparison.Ordinal))
        {
            // The path match is ordinal and case-sensitive, so with TokenPath "/token" a request
            // to "/Token" reaches this line and is passed on untouched.
            await _next(context);
            return;
        }

        // The method test is case-sensitive against "POST". It is checked together with
        // HasFormContentType before anything else, so Form is only read when the body is form
        // content.
        if (!context.Request.Method.Equals("POST") || !context.Request.HasFormContentType)
        {
            await WriteResponseAsync(context, StatusCodes.Status400BadRequest,
                new RopcgResponse { Error = PasswordGrantConstants.Errors.InvalidRequest });
            return;
        }

        // Validate grant type.
        var grantType = context.Request.Form[PasswordGrantConstants.Parameters.GrantType];
        // The form value is compared as StringValues, so a missing grant_type or one given twice
        // does not equal "password" and is rejected.
        if (grantType != PasswordGrantConstants.GrantTypes.Password)
        {
            await WriteResponseAsync(context, StatusCodes.Status400BadRequest,
                new RopcgResponse { Error = PasswordGrantConstants.Errors.UnsupportedGrantType });
            return;
        }

        // Read username and password.
        string? username = context.Request.Form["username"];
        string? password = context.Request.Form["password"];
        // Missing and empty fields both give invalid_request, kept apart from a wrong password,
        // which gives invalid_grant.
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            await WriteResponseAsync(context, StatusCodes.Status400BadRequest,
                new RopcgResponse { Error = PasswordGrantConstants.Errors.InvalidRequest });
            return;
        }

        // Check user and password.
        var (isAuthenticated, token) = await TryAuthenticateAsync(username, password, userDatabase, passwordHasher);
        // An unknown user, a locked user, a wrong password and a user without a stored token all
        // return false and get the same invalid_grant reply.
        if (!isAuthenticated)
        {
            await WriteResponseAsync(context, StatusCodes.Status400BadRequest,
                new RopcgResponse { Error = PasswordGrantConstants.Errors.InvalidGrant });
            return;
        }
        await WriteResponseAsync(context, StatusCodes.Status200OK, new RopcgResponse { Token = token });
    }

    async Task WriteResponseAsync(HttpContext context, int statusCode, object response, CancellationToken cancellationToken = default)
    {
        using var scope = Profiler.Task("RopcgMiddleware.WriteResponse");

        context.Response.Headers.Append(WWWAuthenticate, "Bearer");
        context.Response.Headers.Append(ContentType, ApplicationJson);
        context.Response.StatusCode = statusCode;

        await context.Response.WriteAsync(JsonConvert.SerializeObject(response, new JsonSerializerSettings
        {
            Formatting = Formatting.Indented
        }), cancellationToken);
    }

    /// <summary>
    /// The username is lowercased before the query, so "Alice" and "alice" look up the same key.
    /// SingleOrDefault throws if the query returns more than one user.
    /// </summary>
    static async Task<(bool, string)> TryAuthenticateAsync(string username, string password,
        IUserDatabase userDatabase, PasswordHasher passwordHasher,
        CancellationToken cancellationToken = default(CancellationToken))
    {
        // Get user by username.
        var users =
            await userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", username.ToLower()),
                cancellationToken);
        var foundUser = users.SingleOrDefault();
        if (foundUser == null)
        {
            return (false, null!);
        }
        if (foundUser.LockSecret != null)
        {
            return (false, null!);
        }

        // Check password.
        if (!passwordHasher.VerifyHashedPassword(foundUser.Password, password))
        {
            return (false, null!);
        }
        if (string.IsNullOrEmpty(foundUser.Token))
        {
            return (false, null!);
        }
        // The reply carries the stored token after TripleDesKeyring.DecryptString; the
        // authentication handler later looks users up by EncryptString of the token a client
        // presents.
        var token = TripleDesKeyring.DecryptString(foundUser.Token);
        return (true, token);
    }
}
