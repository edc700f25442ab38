/*
 * Builds, starts and tears down the server's web host. Initialize may run only once per instance:
 * it sets the working directory, prepares static helpers and the data and log folders, builds the
 * dependency container, resolves the startup service controller and web host, and optionally
 * starts the host. Stop undoes this in separate steps, each wrapped so that a failure is logged
 * and the next step still runs. Start is the entry point the Windows service uses, and it ties the
 * start flag to a cancellation token.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Logging.LogEntries;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Runtime;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.SystemInformation;
using Microsoft.Extensions.DependencyInjection;

namespace Server.Shell
{
    public class WebHostController
    {
        private readonly ServerRuntimeContext _runtimeContext;
        private readonly GlobalAppSettings _appSettings;
        private readonly FileLoggerWriter _fileLoggerWriter;
        private readonly Func<TimeSpan> _getAppTime;
        /// <summary>
        /// Set by Initialize. A non-null value marks the instance as initialized and blocks a
        /// second call.
        /// </summary>
        private IServiceProvider _serviceProvider;
        /// <summary>
        /// Null until Initialize resolves it; each Stop step tolerates a null host.
        /// </summary>
        private IWebHost _webHost;
        private StartupServiceController _startupServiceController;

        public WebHostController(GlobalAppSettings appSettings, FileLoggerWriter fileLoggerWriter,
            Func<TimeSpan> getAppTime, ServerRuntimeContext runtimeContext)
        {
            _appSettings = appSettings;
            _fileLoggerWriter = fileLoggerWriter;
            _getAppTime = getAppTime;
            _runtimeContext = runtimeContext;
        }

        public void Stop(string reason)
        {
            try
            {
                using (Profiler.NewTask(nameof(WebHostController) + "." + nameof(Stop)))
                {
                    // Stop the web host
                    ExecuteAndLogError(() =>
                    {
                        // If Initialize never got as far as resolving the host, only the stop
                        // reason is logged.
                        if (_webHost == null)
                        {
                            // Web host doesn't exist
                            ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
                            return;
                        }

                        _webHost.Stop(reason);
                    });

                    // Dispose the web host
                    ExecuteAndLogError(() =>
                    {
                        // Only a host that implements IDisposable is released and cleared; any
                        // other host keeps its reference.
                        if (_webHost is IDisposable disposableWebHost)
                        {
                            disposableWebHost.Dispose();
                            _webHost = null;
                        }
                    });

                    // Stop the startup services
                    ExecuteAndLogError(() =>
                    {
                        var cts = new CancellationTokenSource();
                        // The services are given one minute, while this token cancels the wait
                        // after three minutes. At that point Wait throws
                        // OperationCanceledException, which ExecuteAndLogError logs.
                        cts.CancelAfter(TimeSpan.FromMinutes(3));
                        
                        _startupServiceController?.StopAllServicesAsync(TimeSpan.FromMinutes(1), cts.Token).Wait(cts.Token);
                    });
                }

                // Runs outside the Stop profiling scope, after that scope has been disposed.
                ExecuteAndLogError(() => ProfilerController.Stop(_getAppTime));
            }
            finally
            {
                // Sits in finally, so the stop message appears even if opening the profiler task
                // throws.
                ConsoleWriter.Info("ManicTime Server " + SystemInfo.Current.ApplicationVersionString + " stopped.");
            }
        }

        /// <summary>
        /// Catches and logs any exception, so one failed shutdown step doesn't prevent the
        /// remaining steps.
        /// </summary>
        private void ExecuteAndLogError(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        public string Initialize<TStartup>(ServerStartupArguments startupArguments, Assembly[] additionalControllerAssemblies, bool start) where TStartup : class
        {
            if (_serviceProvider != null)
                throw new InvalidOperationException("Already initialized.");

            // Relative paths then resolve against the main assembly's folder, not the folder the
            // process was launched from.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(MainAssembly.Current.Location));

            // Initialize static classes
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                WindowsServiceHelper.Initialize(_appSettings);
            }

            FileServer.Initialize(_appSettings);
            
            // A single snapshot feeds both the directory creation and the logging in the finally
            // block.
            var appSettingsSnapshot = _appSettings.GetSnapshot();
            
            // These calls run before the try block, so if they fail, neither the started message
            // nor the finally logging happens.
            EnsureDirectoryExists(appSettingsSnapshot.DataDir());
            EnsureDirectoryExists(appSettingsSnapshot.LogsDir());

            try
            {
                ConsoleWriter.Info("ManicTime Server " + SystemInfo.Current.ApplicationVersionString + " started.");

                // Assigned before Configure builds the container, so anything it resolves already
                // sees these defaults.
                StorageConfigurationStartupService.DefaultProviderName = "SQLite";
                ScreenshotStorageConfigurationService.DefaultProviderName = "LocalDisk";

                // Once this assignment succeeds, the "Already initialized" guard is armed, even if
                // the host later fails to start.
                _serviceProvider = AutofacConfiguratorFactory.Create(_appSettings, startupArguments, _runtimeContext).Configure();
                _startupServiceController = _serviceProvider.GetRequiredService<StartupServiceController>();
                _webHost = _serviceProvider.GetRequiredService<IWebHost>();
                _webHost.Initialize<TStartup>(additionalControllerAssemblies, _fileLoggerWriter);

                // Start() runs only when start is true, and the URL is returned only if it also
                // reports success; otherwise the result is null. Example: start false returns null
                // and leaves the host initialized but not started.
                return start && _webHost.Start()
                    ? _webHost.Url
                    : null;
            }
            finally
            {
                // Runs whether or not the try block threw, so these environment details still
                // reach the log.
                ApplicationLog.WriteInfo("Interactive: " + Environment.UserInteractive);
                ApplicationLog.WriteInfo("Host environment type: " + HostEnvironment.Type);
                
                // The invariant culture keeps the date format the same on every locale.
                var minActivityDate = appSettingsSnapshot.MinActivityDate();
                if (minActivityDate != null)
                    ApplicationLog.WriteInfo("Minimum activity date: {0}", minActivityDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// A token that is already cancelled still initializes everything but passes start=false,
        /// so the host isn't started and null is returned.
        /// </summary>
        public string Start(CancellationToken cancellationToken) =>
            Initialize<Startup>(_runtimeContext.StartupArguments, Array.Empty<Assembly>(), !cancellationToken.IsCancellationRequested);

        public void Shutdown()
        {
            // Only records an application-stop entry; it doesn't call Stop.
            ApplicationLog.WriteInfo(new ApplicationStopLogEntry());
        }

        private static void EnsureDirectoryExists(string path)
        {
            if (!Directory.Exists(path))
            {
                // The console note appears only when the folder is actually created.
                ConsoleWriter.Info("Creating directory: " + path);
                Directory.CreateDirectory(path);
            }
        }
    }
}
