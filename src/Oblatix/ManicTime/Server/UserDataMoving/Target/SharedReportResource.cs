/*
 * Projects a SharedReport into a flat resource with its id, hash, name, tag combinations and
 * billable filter type. Create copies each value directly, so the tag array is shared rather than
 * cloned.
 */
using Oblatix.ManicTime.Server.SharedReports;

namespace Oblatix.ManicTime.Server.UserDataMoving.Target
{
	public class SharedReportResource
	{
		public int Id { get; set; }

		public string? Hash { get; set; }

		public string? Name { get; set; }

		public string[]? TagCombinations { get; set; }

		public int BillableFilterType { get; set; }

		public static SharedReportResource Create(SharedReport sharedReport)
		{
			return new SharedReportResource
			{
				Id = sharedReport.Id,
				Hash = sharedReport.Hash,
				Name = sharedReport.Name,
				TagCombinations = sharedReport.TagCombinations,
				BillableFilterType = sharedReport.BillableFilterType,
			};
		}
	}
}
