/*
 * Writes console entries as one JSON object per line and keeps only Info and Error entries. Text
 * that arrives with ContinueLine is buffered under a lock until an EndOfLine entry flushes the
 * joined message, so fragments written from several threads can't interleave.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.ConsoleWriting;

public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
{
    private readonly object _syncRoot = new();
    private readonly StringBuilder _continueOutputBuffer = new StringBuilder();

    public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
    {
        lock (_syncRoot)
        {
            // Other entry types are dropped before buffering, so they never become part of a
            // pending message.
            if (entryType != ConsoleWriterEntryType.Info && entryType != ConsoleWriterEntryType.Error)
                return;
            
            _continueOutputBuffer.Append(entry);
            switch (lineEnding)
            {
                case ConsoleLineEnding.EndOfLine:
                    // Example: Info "Saving" with ContinueLine, then Info " done" with EndOfLine,
                    // prints {"Type":"Info","Message":"Saving done"}. Type comes from the entry
                    // that ends the line.
                    var logEntry = new { Type = entryType.ToString(), Message = _continueOutputBuffer.ToString() };
                    Console.WriteLine(JsonConvert.SerializeObject(logEntry));
                    _continueOutputBuffer.Clear();
                    break;
                case ConsoleLineEnding.ContinueLine:
                    break;
                default:
                    // The entry has already been appended by this point, so its text stays in the
                    // buffer and is joined to the next line that completes.
                    throw new ArgumentOutOfRangeException(nameof(lineEnding), lineEnding, null);
            }
        }
    }
}
