namespace Oblatix.ManicTime.Shared.ConsoleWriting;

public enum ConsoleWriterEntryType
{
    Info,
    Warning,
    Error
}

public enum ConsoleLineEnding
{
    EndOfLine,
    ContinueLine
}

public interface IConsoleWriterOutput
{
    void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding);
}

/// <summary>
/// Writes every entry to the console as plain text.
/// </summary>
public class PlainConsoleWriterOutput : IConsoleWriterOutput
{
    /// <summary>
    /// The entry type is ignored; plain output has no levels.
    /// </summary>
    public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
    {
        // ContinueLine leaves the cursor on the line so the next entry continues it.
        if (lineEnding == ConsoleLineEnding.EndOfLine)
            Console.WriteLine(entry);
        else
            Console.Write(entry);
    }
}

public static class ConsoleWriter
{
    /// <summary>
    /// Setting Output redirects every later Info and Error call in the process.
    /// </summary>
    public static IConsoleWriterOutput Output { get; set; } = new PlainConsoleWriterOutput();

    public static void Info(string entry) => Output.Write(ConsoleWriterEntryType.Info, entry, ConsoleLineEnding.EndOfLine);

    public static void Error(string entry) => Output.Write(ConsoleWriterEntryType.Error, entry, ConsoleLineEnding.EndOfLine);
}
