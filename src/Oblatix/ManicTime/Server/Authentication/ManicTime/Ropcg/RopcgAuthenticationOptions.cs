/*
 * Options for RopcgAuthenticationHandler; adds nothing beyond the base scheme options.
 */
using Microsoft.AspNetCore.Authentication;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;

public class RopcgAuthenticationOptions : AuthenticationSchemeOptions
{
    
}
