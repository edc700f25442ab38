/*
 * Carries one timeline row for the admin timelines page, including owner, schema, change id and
 * device, plus flags saying whether delete and merge are offered.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

public class TimelineViewModel
{
    public string Username { get; set; } = null!;
    public string TimelineKey { get; set; } = null!;
    public string SchemaName { get; set; } = null!;
    public string DisplayName { get; set; } = null!;
    public DateTime UpdatedUtcTime { get; set; }
    public int CurrentChangeId { get; set; }
    public string Version { get; set; } = null!;
    public string DeviceDisplayName { get; set; } = null!;
    public bool CanDelete { get; set; }
    public bool CanMerge { get; set; }
}
