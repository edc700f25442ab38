namespace Oblatix.ManicTime.Shared.DocumentDb;

public interface IDocument
{
    int Id { get; }
}

/// <summary>
/// The documents "{name}/{id}" of one kind.
/// </summary>
public class DocumentCollection<T>(DocumentDatabase documentDatabase, string name) where T : IDocument
{
    public Task<T[]> GetAllAsync(CancellationToken cancellationToken) => documentDatabase.GetAllAsync<T>(name + "/", cancellationToken);

    public Task SaveAsync(T document, CancellationToken cancellationToken) => documentDatabase.SaveAsync(name + "/" + document.Id, document, cancellationToken);

    public Task DeleteAsync(int id, CancellationToken cancellationToken) => documentDatabase.DeleteAsync(name + "/" + id, cancellationToken);

    protected async Task DeleteWhereAsync(Func<T, bool> predicate, CancellationToken cancellationToken)
    {
        foreach (var document in (await GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(predicate))
            await DeleteAsync(document.Id, cancellationToken).ConfigureAwait(false);
    }
}
