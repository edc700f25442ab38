using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.ProductivityAndCategories;

/// <summary>
/// A category assigned for a user.
/// </summary>
public record Assignment(int Id, int UserRef) : IDocument;

public class AssignmentUpdaterFactory : DocumentCollection<Assignment>
{
    public AssignmentUpdaterFactory(DocumentDatabase documentDatabase) : base(documentDatabase, "Assignments")
    {
    }

    /// <summary>
    /// The updater works on all assignments as loaded here; ones added later are not seen.
    /// </summary>
    public async Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken) =>
        new(this, await GetAllAsync(cancellationToken).ConfigureAwait(false));
}

/// <summary>
/// Removes assignments; nothing is stored until CommitAsync.
/// </summary>
public class AssignmentUpdater : IDisposable
{
    private readonly AssignmentUpdaterFactory _assignments;
    private readonly Assignment[] _loaded;
    private readonly List<Assignment> _removed = new();

    public AssignmentUpdater(AssignmentUpdaterFactory assignments, Assignment[] loaded)
    {
        _assignments = assignments;
        _loaded = loaded;
    }

    public void DeleteAll() => DeleteRange(_ => true);

    /// <summary>
    /// Except skips assignments already queued, so overlapping calls queue each one once; records
    /// compare by value.
    /// </summary>
    public void DeleteRange(Func<Assignment, bool> predicate) => _removed.AddRange(_loaded.Where(predicate).Except(_removed));

    public async Task CommitAsync(CancellationToken cancellationToken)
    {
        // Deletes one at a time; on a failure the queue is kept, so a repeated commit deletes
        // every queued Id again.
        foreach (var assignment in _removed)
            await _assignments.DeleteAsync(assignment.Id, cancellationToken).ConfigureAwait(false);
        _removed.Clear();
    }

    /// <summary>
    /// Disposing stores nothing; uncommitted removals are dropped.
    /// </summary>
    public void Dispose()
    {
    }
}
