using System.Collections.Generic;

namespace Oblelor.Admin.Api.Reports.Adjustment;

public class ApiAdjustmentReportResult
{
	/// <summary>
	/// Starts empty, so a period without transactions returns an empty list rather than null.
	/// </summary>
	public List<ApiAdjustmentReportResultItem> Items = new List<ApiAdjustmentReportResultItem>();
}
