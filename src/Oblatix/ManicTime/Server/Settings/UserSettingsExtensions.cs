using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// The work time of one user or team, named by its Url ("/users/42"); its other values are kept as
/// they are.
/// </summary>
public class CustomWorkTime
{
    public string Url { get; set; }

    [JsonExtensionData]
    public IDictionary<string, JToken> Values { get; set; }
}

public static class UserSettingsExtensions
{
    private const string CustomWorkTimeKey = "workTime.customWorkTime";
    private const string EmailReportsKey = "emailReports";

    public static List<CustomWorkTime> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<List<CustomWorkTime>>(CustomWorkTimeKey) ?? new List<CustomWorkTime>();

    public static void SetWorkTimeCustomWorkTime(this GlobalAppSettingsUpdater updater, List<CustomWorkTime> customWorkTimes) =>
        updater.Set(CustomWorkTimeKey, customWorkTimes);

    /// <summary>
    /// Removes the e-mail reports that are sent to the user.
    /// </summary>
    public static void CollectUserEmailReportGarbage(this GlobalAppSettingsUpdater updater, int userId, ILogger logger, TimeProvider timeProvider)
    {
        var reports = updater.Get<JArray>(EmailReportsKey);
        var garbage = reports?.Where(a => (int?)a["userId"] == userId).ToArray() ?? [];
        if (garbage.Length == 0)
            return;

        foreach (var report in garbage)
            report.Remove();
        updater.Set(EmailReportsKey, reports);
        logger.LogInformation("{count} e-mail reports of user {userId} removed at {time}", garbage.Length, userId, timeProvider.GetUtcNow());
    }
}
