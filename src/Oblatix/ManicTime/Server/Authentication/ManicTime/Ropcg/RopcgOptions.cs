/*
 * Holds the path that RopcgMiddleware matches exactly to recognise token requests.
 */
namespace Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;

public class RopcgOptions
{
	public string TokenPath { get; set; } = null!;
}
