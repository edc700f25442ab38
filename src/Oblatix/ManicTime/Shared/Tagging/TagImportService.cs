using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Tagging;

public enum TagMode
{
    /// <summary>
    /// The imported tags take the place of the target's tags that they overlap.
    /// </summary>
    Replace
}

public class TagImportService
{
    private readonly ITimelineService _timelineService;

    public TagImportService(ITimelineService timelineService)
    {
        _timelineService = timelineService;
    }

    /// <summary>
    /// Copies the source timeline's tags into the target as it is stored now.
    /// </summary>
    public async Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode tagMode, CancellationToken cancellationToken)
    {
        var current = await _timelineService.GetTimelineAsync(target.TimelineKey.Key).ConfigureAwait(false) ?? target;
        var kept = current.Tags.Where(a => !source.Tags.Any(s => s.StartTime < a.EndTime && a.StartTime < s.EndTime));
        await _timelineService.SaveTimelineAsync(current with { Tags = kept.Concat(source.Tags).OrderBy(a => a.StartTime).ToArray() }, cancellationToken).ConfigureAwait(false);
    }
}
