using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public record Leave(int Id, int UserId) : IDocument;

public class LeaveService(DocumentDatabase documentDatabase) : DocumentCollection<Leave>(documentDatabase, "Leaves")
{
    public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken) => DeleteWhereAsync(a => a.UserId == userId, cancellationToken);
}

public record LeaveType(int Id) : IDocument;

/// <summary>
/// The leave types of the tenant; this server has one tenant.
/// </summary>
public class LeaveTypeDatabase(DocumentDatabase documentDatabase) : DocumentCollection<LeaveType>(documentDatabase, "LeaveTypes")
{
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => DeleteWhereAsync(_ => true, cancellationToken);
}
