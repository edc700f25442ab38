/*
 * Holds the string constants for the password-grant token exchange: error codes, the password
 * grant type, form and JSON parameter names, and the Bearer token type.
 */
namespace Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;

public class RopcgContants
{
    public static class Errors
    {
        /// <summary>
        /// RopcgMiddleware sends InvalidRequest, UnsupportedGrantType and InvalidGrant, each with
        /// status 400.
        /// </summary>
        public const string InvalidRequest = "invalid_request";
        public const string InvalidGrant = "invalid_grant";
        public const string UnsupportedTokenType = "unsupported_token_type";
        public const string UnsupportedGrantType = "unsupported_grant_type";
    }

    public static class GrantTypes
    {
        public const string Password = "password";
    }

    public static class Parameters
    {
        public const string Token = "token";
        public const string Error = "error";
        public const string ErrorDescription = "error_description";
        public const string GrantType = "grant_type";
    }

    public static class TokenTypes
    {
        public const string Bearer = "Bearer";
    }
}
