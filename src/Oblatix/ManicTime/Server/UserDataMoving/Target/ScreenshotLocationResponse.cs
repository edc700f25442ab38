/*
 * Carries a single optional location string back as a response.
 */
namespace Oblatix.ManicTime.Server.UserDataMoving.Target
{
	public class ScreenshotLocationResponse
	{
		public string? Location { get; set; }
	}
}
