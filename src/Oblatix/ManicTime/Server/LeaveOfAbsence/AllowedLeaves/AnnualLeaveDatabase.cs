using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

public record AnnualLeavePerson(int Id);

/// <summary>
/// The yearly leave allowance of a person.
/// </summary>
public record AnnualLeave(int Id, AnnualLeavePerson Person) : IDocument;

public class AnnualLeaveDatabase : DocumentCollection<AnnualLeave>
{
    public AnnualLeaveDatabase(DocumentDatabase documentDatabase) : base(documentDatabase, "AnnualLeaves")
    {
    }
}
