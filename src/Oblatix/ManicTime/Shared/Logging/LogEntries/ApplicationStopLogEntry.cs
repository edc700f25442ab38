namespace Oblatix.ManicTime.Shared.Logging.LogEntries;

public class ApplicationStopLogEntry
{
    /// <summary>
    /// The text that WriteInfo(object) logs.
    /// </summary>
    public override string ToString() => "Application stopped.";
}
