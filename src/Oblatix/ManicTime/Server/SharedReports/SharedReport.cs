namespace Oblatix.ManicTime.Server.SharedReports;

/// <summary>
/// A report shared by a link with its hash.
/// </summary>
public class SharedReport
{
    public int Id { get; set; }
    public string Hash { get; set; }
    public string Name { get; set; }
    public string[] TagCombinations { get; set; }
    public int BillableFilterType { get; set; }
}
