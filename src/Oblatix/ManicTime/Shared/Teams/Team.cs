using System.Reactive.Subjects;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// A membership with an EnvironmentId counts for that environment only.
/// </summary>
public record TeamMember(int UserId, string EnvironmentId = null);

public record Team(int Id, string Name, TeamMember[] Members)
{
    /// <summary>
    /// Returns a copy without every membership of the user, including environment-bound ones.
    /// </summary>
    public Team RemoveMember(int userId) => this with { Members = Members.Where(a => a.UserId != userId).ToArray() };
}

public record TeamSaved(Team Team);

/// <summary>
/// The teams as documents "Teams/{id}"; each saved team is told to the subscribers.
/// </summary>
public class TeamDatabase : IObservable<TeamSaved>
{
    private readonly DocumentDatabase _documentDatabase;
    private readonly Subject<TeamSaved> _saved = new();

    public TeamDatabase(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;
    }

    public IDisposable Subscribe(IObserver<TeamSaved> observer) => _saved.Subscribe(observer);

    /// <summary>
    /// Sorted by Id because path order would put 10 before 2.
    /// </summary>
    public async Task<Team[]> GetAllAsync(CancellationToken cancellationToken) =>
        (await _documentDatabase.GetAllAsync<Team>("Teams/", cancellationToken).ConfigureAwait(false)).OrderBy(a => a.Id).ToArray();

    public async Task<Team> SaveAsync(Team team, CancellationToken cancellationToken)
    {
        // Id 0 marks a new team, which gets the next id from "Ids/Teams".
        if (team.Id == 0)
            team = team with { Id = await _documentDatabase.NextIdAsync("Teams", cancellationToken).ConfigureAwait(false) };
        await _documentDatabase.SaveAsync("Teams/" + team.Id, team, cancellationToken).ConfigureAwait(false);
        // Published only after the save succeeds; subscribers run before this returns.
        _saved.OnNext(new TeamSaved(team));
        return team;
    }
}
