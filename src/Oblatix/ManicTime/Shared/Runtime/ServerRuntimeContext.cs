using System.Diagnostics;

namespace Oblatix.ManicTime.Shared.Runtime;

public enum HostEnvironmentType
{
    Console,
    WindowsService
}

public static class HostEnvironment
{
    /// <summary>
    /// Console unless set otherwise.
    /// </summary>
    public static HostEnvironmentType Type { get; set; } = HostEnvironmentType.Console;
}

/// <summary>
/// The command line: <c>--json-console</c> writes the console lines as JSON objects.
/// </summary>
public class ServerStartupArguments
{
    public bool JsonConsole { get; init; }

    /// <summary>
    /// Exact match only; "--JSON-CONSOLE" or "--json-console=true" are not recognized.
    /// </summary>
    public static ServerStartupArguments Parse(string[] args) => new() { JsonConsole = args.Contains("--json-console") };
}

public class ServerRuntimeContext
{
    /// <summary>
    /// The application clock starts when this context is constructed.
    /// </summary>
    private readonly Stopwatch _appTime = Stopwatch.StartNew();

    public ServerRuntimeContext(ServerStartupArguments startupArguments)
    {
        StartupArguments = startupArguments;
    }

    public ServerStartupArguments StartupArguments { get; }

    public TimeSpan AppTime => _appTime.Elapsed;
}
