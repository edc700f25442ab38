/*
 * Groups items by their users' primary team, checks whether a team can be someone's primary team,
 * and triggers a delayed primary-team update whenever a team is saved. Items whose team cannot be
 * resolved are dropped from the grouping rather than gathered under a null key. The observer's
 * Start and Stop manage a single subscription, and Start does nothing while already subscribed.
 */
using System.Linq;
using System.Collections.Generic;
using System.Reactive.Linq;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.PrimaryTeams
{
    public static class PrimaryTeamAggregationExtensions
    {
        public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(this IEnumerable<T> source, Func<T, ServerUser> getUser, IReadOnlyDictionary<int, Team> teamById)
        {
            return source.GroupByPrimaryTeam(a =>
            {
                var user = getUser(a);

                // A null user, a missing PrimaryTeamId, or an id absent from teamById all yield
                // null, so the overload below excludes that item.
                return user?.PrimaryTeamId is { } id ? teamById.GetValueOrDefault(id) : null;
            });
        }

        public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(this IEnumerable<T> source, Func<T, Team?> getPrimaryTeam)
        {
            return source.Select(a => new
            {
                Item = a,
                Team = getPrimaryTeam(a)
            })
            .Where(a => a.Team != null)
            .GroupBy(a => a.Team!, a => a.Item);
        }
    }

    public static class PrimaryTeamExtensions
    {
        /// <summary>
        /// A team qualifies only if the user is a member whose EnvironmentId is null.
        /// </summary>
        public static bool CanBePrimaryTeamForUser(this Team team, int userId)
        {
            return team.Members.Any(a => a.UserId == userId && a.EnvironmentId == null);
        }
    }

    public class PrimaryTeamSavedObserver
    {
        private readonly IObservable<TeamSaved> _teamSavedObservable;
        private readonly PrimaryTeamUpdaterScheduler _primaryTeamUpdaterScheduler;

        private IDisposable? _subscription;

        public PrimaryTeamSavedObserver(IObservable<TeamSaved> teamSavedObservable, PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler)
        {
            _teamSavedObservable = teamSavedObservable;
            _primaryTeamUpdaterScheduler = primaryTeamUpdaterScheduler;
        }

        public void Start()
        {
            if (_subscription != null) return;

            // Each save event is handled on the task pool and asks the scheduler to run the
            // updater after one second.
            _subscription = _teamSavedObservable.ObserveOn(Shared.Schedulers.TaskPool).Subscribe(_ => _primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(1)));
        }

        public void Stop()
        {
            _subscription?.Dispose();
            _subscription = null;
        }
    }
}
