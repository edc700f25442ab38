/*
 * Holds the user, environment, capture time and sequence number that identify a screenshot. The
 * Create factory builds one in a single call, copying its four arguments unchanged.
 */
using System;

namespace Oblatix.ManicTime.Server.UserDataMoving.Target
{
	public class ScreenshotDocumentsResource
	{
		public string? OpenIdConnectUserId { get; set; }
		public string? EnvironmentId { get; set; }
		public DateTimeOffset ScreenshotTime { get; set; }
		public long Sequence { get; set; }

		public static ScreenshotDocumentsResource Create(string? openIdConnectUserId, string? environmentId, DateTimeOffset screenshotTime, long sequence)
		{
			return new ScreenshotDocumentsResource
			{
				OpenIdConnectUserId = openIdConnectUserId,
				EnvironmentId = environmentId,
				ScreenshotTime = screenshotTime,
				Sequence = sequence,
			};
		}
	}
}
