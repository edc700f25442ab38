using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public record Leave(int Id, int UserId) : IDocument;

public class LeaveService : DocumentCollection<Leave>
{
    public LeaveService(DocumentDatabase documentDatabase) : base(documentDatabase, "Leaves")
    {
    }

    /// <summary>
    /// Deletes every leave of the user; no match deletes nothing.
    /// </summary>
    public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken) => DeleteWhereAsync(a => a.UserId == userId, cancellationToken);
}

public record LeaveType(int Id) : IDocument;

/// <summary>
/// The leave types of the tenant; this server has one tenant.
/// </summary>
public class LeaveTypeDatabase : DocumentCollection<LeaveType>
{
    public LeaveTypeDatabase(DocumentDatabase documentDatabase) : base(documentDatabase, "LeaveTypes")
    {
    }

    /// <summary>
    /// The predicate matches every document, so the whole LeaveTypes collection is emptied.
    /// </summary>
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => DeleteWhereAsync(_ => true, cancellationToken);
}
