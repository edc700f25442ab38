using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

public record TagCombinationList(int Id) : IDocument;

/// <summary>
/// The tag combination lists of the tenant; this server has one tenant.
/// </summary>
public class TagCombinationListDatabase : DocumentCollection<TagCombinationList>
{
    public TagCombinationListDatabase(DocumentDatabase documentDatabase) : base(documentDatabase, "TagCombinationLists")
    {
    }

    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => DeleteWhereAsync(_ => true, cancellationToken);
}
