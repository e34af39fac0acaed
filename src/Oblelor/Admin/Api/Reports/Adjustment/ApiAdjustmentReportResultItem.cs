namespace Oblelor.Admin.Api.Reports.Adjustment;

public class ApiAdjustmentReportResultItem : GroupableReportItemBase
{
	public decimal Qty;

	public decimal Cost;

	public decimal Price;

	/// <summary>
	/// Nb counts lines, not transactions. Qty sums line quantities.
	/// </summary>
	public int Nb;

	public ApiAdjustmentReportResultItem(string identifier, string group, string subGroup = null)
		: base(identifier, group, subGroup)
	{
	}
}
