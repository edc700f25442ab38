/*
 * Runs the web host controller as a Windows service. OnStart hands startup to a thread-pool task
 * and returns at once. OnStop cancels the shared token before stopping the host, so a start that
 * hasn't reached Initialize yet won't start the host. Errors from either path are logged and never
 * rethrown.
 */
using System;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Shared.Logging;

namespace Server.Shell
{
    [SupportedOSPlatform("windows")]
    public class WebHostService : ServiceBase
    {
        private readonly WebHostController _webHostController;
        private readonly CancellationTokenSource _cancellationTokenSource = new();
        
        public WebHostService(WebHostController webHostController)
        {
            _webHostController = webHostController;
            ServiceName = WindowsServiceHelper.ServiceName;
        }

        protected override void OnStart(string[] args)
        {
            // The URL returned by Start is discarded. Exceptions are caught here because they
            // would otherwise go unobserved inside the task.
            Task.Run(() =>
            {
                try
                {
                    _webHostController.Start(_cancellationTokenSource.Token);

                }
                catch (Exception e)
                {
                    LogError(e);
                }
            });
        }

        protected override void OnStop()
        {
            try
            {
                // Cancelled first, so a start still waiting to run sees the request and passes
                // start=false.
                _cancellationTokenSource.Cancel();
                
                _webHostController.Stop("Windows service stop command received");
            }
            catch (Exception e)
            {
                LogError(e);
            }
        }

        /// <summary>
        /// Any failure while logging is swallowed, so a service callback never throws because of
        /// logging.
        /// </summary>
        private void LogError(Exception e)
        {
            try
            {
                ApplicationLog.WriteError(e);
            }
            catch (Exception)
            {
                // ignore exception
            }
        }
    }
}
