/*
 * Startup hook for primary teams. On start it schedules a first update ten seconds out and begins
 * reacting to team saves. On stop it stops the observer and then awaits the scheduler's shutdown.
 */
using Oblatix.ManicTime.Shared.StartupServices;
using System.Threading;
using System.Threading.Tasks;
using static Oblatix.ManicTime.Shared.StartupServices.StartupServiceStartResult;

namespace Oblatix.ManicTime.Server.PrimaryTeams
{
    public class PrimaryTeamsStartupService : IStartupService
    {
        private readonly PrimaryTeamUpdaterScheduler _primaryTeamUpdaterScheduler;
        private readonly PrimaryTeamSavedObserver _primaryTeamSavedObserver;

        public PrimaryTeamsStartupService(PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler, PrimaryTeamSavedObserver primaryTeamSavedObserver)
        {
            _primaryTeamUpdaterScheduler = primaryTeamUpdaterScheduler;
            _primaryTeamSavedObserver = primaryTeamSavedObserver;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            _primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(10));
            _primaryTeamSavedObserver.Start();

            return Task.FromResult(Started);
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // Stopping the observer first keeps save events from scheduling new work while the
            // scheduler is shutting down.
            _primaryTeamSavedObserver.Stop();
            await _primaryTeamUpdaterScheduler.StopAsync();
        }
    }
}
