using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// A membership with an EnvironmentId counts for that environment only.
/// </summary>
public record TeamMember(int UserId, string EnvironmentId = null);

public record Team(int Id, string Name, TeamMember[] Members)
{
    public Team RemoveMember(int userId) => this with { Members = Members.Where(a => a.UserId != userId).ToArray() };
}

/// <summary>
/// The teams as documents "Teams/{id}".
/// </summary>
public class TeamDatabase(DocumentDatabase documentDatabase)
{
    public async Task<Team[]> GetAllAsync(CancellationToken cancellationToken) =>
        (await documentDatabase.GetAllAsync<Team>("Teams/", cancellationToken).ConfigureAwait(false)).OrderBy(a => a.Id).ToArray();

    public async Task<Team> SaveAsync(Team team, CancellationToken cancellationToken)
    {
        if (team.Id == 0)
            team = team with { Id = await documentDatabase.NextIdAsync("Teams", cancellationToken).ConfigureAwait(false) };
        await documentDatabase.SaveAsync("Teams/" + team.Id, team, cancellationToken).ConfigureAwait(false);
        return team;
    }
}
