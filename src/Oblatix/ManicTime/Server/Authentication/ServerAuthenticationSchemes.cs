namespace Oblatix.ManicTime.Server.Authentication;

public static class ServerAuthenticationSchemes
{
    /// <summary>
    /// The bearer token scheme of the server's own accounts.
    /// </summary>
    public const string OAuth = "OAuth";
}
