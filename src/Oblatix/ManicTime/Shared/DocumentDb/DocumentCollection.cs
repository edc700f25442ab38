namespace Oblatix.ManicTime.Shared.DocumentDb;

public interface IDocument
{
    int Id { get; }
}

/// <summary>
/// The documents "{name}/{id}" of one kind.
/// </summary>
public class DocumentCollection<T> where T : IDocument
{
    private readonly DocumentDatabase _documentDatabase;
    private readonly string _name;

    public DocumentCollection(DocumentDatabase documentDatabase, string name)
    {
        _documentDatabase = documentDatabase;
        _name = name;
    }

    /// <summary>
    /// The trailing slash keeps the match to this collection, so name "User" does not also pick up
    /// "Users/1".
    /// </summary>
    public Task<T[]> GetAllAsync(CancellationToken cancellationToken) => _documentDatabase.GetAllAsync<T>(_name + "/", cancellationToken);

    public Task SaveAsync(T document, CancellationToken cancellationToken) => _documentDatabase.SaveAsync(_name + "/" + document.Id, document, cancellationToken);

    public Task DeleteAsync(int id, CancellationToken cancellationToken) => _documentDatabase.DeleteAsync(_name + "/" + id, cancellationToken);

    /// <summary>
    /// Reads everything, then deletes matches one by one; this is not atomic. A failure midway
    /// keeps the deletes already done.
    /// </summary>
    protected async Task DeleteWhereAsync(Func<T, bool> predicate, CancellationToken cancellationToken)
    {
        // The list is an array read before deleting, so removing rows does not disturb the loop.
        foreach (var document in (await GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(predicate))
            await DeleteAsync(document.Id, cancellationToken).ConfigureAwait(false);
    }
}
