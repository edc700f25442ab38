using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams
{
    /// <summary>
    /// Keeps each user's primary team in line with team membership: a user whose primary team is
    /// missing or can no longer be its primary team gets the first team that can be, or none.
    /// </summary>
    public class PrimaryTeamUpdater
    {
        private readonly IUserDatabase _userDatabase;
        private readonly TeamDatabase _teamDatabase;
        private readonly UserService _userService;
        private readonly ILogger<PrimaryTeamUpdater> _logger;

        public PrimaryTeamUpdater(IUserDatabase userDatabase, TeamDatabase teamDatabase, UserService userService, ILogger<PrimaryTeamUpdater> logger)
        {
            _userDatabase = userDatabase;
            _teamDatabase = teamDatabase;
            _userService = userService;
            _logger = logger;
        }

        public async Task UpdateAsync(CancellationToken cancellationToken)
        {
            var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            var changed = 0;
            foreach (var user in await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
            {
                if (teams.FirstOrDefault(a => a.Id == user.PrimaryTeamId)?.CanBePrimaryTeamForUser(user.UserId) == true)
                    continue;

                var primaryTeamId = teams.FirstOrDefault(a => a.CanBePrimaryTeamForUser(user.UserId))?.Id;
                if (primaryTeamId != user.PrimaryTeamId)
                {
                    await _userService.SetPrimaryTeamAsync(user.UserId, primaryTeamId, cancellationToken).ConfigureAwait(false);
                    changed++;
                }
            }
            _logger.LogInformation("Primary teams updated, {count} users changed", changed);
        }
    }

    /// <summary>
    /// Runs the update once the delay has passed. A schedule while an update waits is covered by it
    /// (the earlier time is kept), and updates never run side by side.
    /// </summary>
    public class PrimaryTeamUpdaterScheduler
    {
        private readonly PrimaryTeamUpdater _primaryTeamUpdater;
        private readonly ILogger<PrimaryTeamUpdaterScheduler> _logger;
        private readonly object _syncRoot = new();
        private Timer _timer;
        private DateTime? _pendingDue;
        private Task _running = Task.CompletedTask;
        private bool _stopped;

        public PrimaryTeamUpdaterScheduler(PrimaryTeamUpdater primaryTeamUpdater, ILogger<PrimaryTeamUpdaterScheduler> logger)
        {
            _primaryTeamUpdater = primaryTeamUpdater;
            _logger = logger;
        }

        public void Schedule(TimeSpan delay)
        {
            lock (_syncRoot)
            {
                var due = DateTime.UtcNow + delay;
                if (_stopped || _pendingDue <= due)
                    return;
                _pendingDue = due;
                _timer ??= new Timer(_ => Run());
                _timer.Change(delay, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// No update starts after this; one that runs is waited for.
        /// </summary>
        public async Task StopAsync()
        {
            Task running;
            lock (_syncRoot)
            {
                _stopped = true;
                _pendingDue = null;
                _timer?.Dispose();
                running = _running;
            }
            await running.ConfigureAwait(false);
        }

        private void Run()
        {
            lock (_syncRoot)
            {
                if (_stopped || _pendingDue == null)
                    return;
                _pendingDue = null;
                _running = RunAfterAsync(_running);
            }
        }

        private async Task RunAfterAsync(Task previous)
        {
            await previous.ConfigureAwait(false);
            try
            {
                await _primaryTeamUpdater.UpdateAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Primary team update failed");
            }
        }
    }
}
