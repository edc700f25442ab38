using System.Runtime.InteropServices;
using System.ServiceProcess;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Runtime;

namespace Server.Shell;

public static class Program
{
    public static int Main(string[] args)
    {
        var startupArguments = ServerStartupArguments.Parse(args);
        if (startupArguments.JsonConsole)
            ConsoleWriter.Output = new JsonSerializedConsoleWriterOutput();

        var appSettings = new GlobalAppSettings(GlobalAppSettings.LoadDefaults());
        var fileLoggerWriter = new FileLoggerWriter(appSettings.GetSnapshot().LogsDir());
        ApplicationLog.Initialize(fileLoggerWriter);
        var runtimeContext = new ServerRuntimeContext(startupArguments);
        var webHostController = new WebHostController(appSettings, fileLoggerWriter, () => runtimeContext.AppTime, runtimeContext);

        // Set up before either the service or the console host starts, so both paths have them.
        CryptoBootstrap.InitializeKey();
        CryptoBootstrap.InitializeIv();

        // On Windows a non-interactive process is taken to be a service; ServiceBase.Run blocks
        // until the service stops, then the host is shut down.
        if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
        {
            HostEnvironment.Type = HostEnvironmentType.WindowsService;
            ServiceBase.Run(new WebHostService(webHostController));
            webHostController.Shutdown();
            return 0;
        }

        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling the default handling keeps the process alive, so the finally block still
            // stops the host; the SIGTERM handler does the same.
            e.Cancel = true;
            stop.Cancel();
        };
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
        {
            context.Cancel = true;
            stop.Cancel();
        });

        try
        {
            ConsoleWriter.Info("Listening on " + webHostController.Start(stop.Token));
            // Blocks until Ctrl+C or SIGTERM cancels the token.
            stop.Token.WaitHandle.WaitOne();
            return 0;
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
            ConsoleWriter.Error(e.Message);
            return 1;
        }
        finally
        {
            // Runs after a failed Start as well as after a signal.
            webHostController.Stop("stop signal received");
            webHostController.Shutdown();
        }
    }
}
