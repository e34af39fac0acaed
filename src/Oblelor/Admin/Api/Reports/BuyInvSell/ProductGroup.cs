namespace Oblelor.Admin.Api.Reports.BuyInvSell;

/// <summary>
/// Supplies the identifier, group and subgroup passed to an InventoryReportItem.
/// </summary>
public class ProductGroup
{
	public string Identifier;

	public string Group;

	public string SubGroup;
}
