namespace Oblelor.Admin.Api.Reports.BuyInvSell;

public class InventoryReportItem : GroupableReportItemBase
{
	public string Code;

	public string CodeSupplier;

	public string Barcode;

	public decimal OrderQty;

	public decimal OrderTotalCost;

	public decimal OrderTotalSold;

	public decimal BuyQty;

	public decimal BuyTotalCost;

	public decimal BuyTotalSold;

	public decimal InvQty;

	public decimal InvTotalCost;

	public decimal InvTotalSold;

	public decimal SellQty;

	public decimal SellCost;

	public decimal SellSold;

	public decimal SellRebate;

	public InventoryReportItem(ProductGroup productGroup)
		: base(productGroup.Identifier, productGroup.Group, productGroup.SubGroup)
	{
	}

	/// <summary>
	/// Only the buy, inventory and sell quantities plus the rebate decide emptiness. Order figures
	/// and cost or sold totals are ignored.
	/// </summary>
	public bool IsEmpty()
	{
		if (BuyQty == decimal.Zero && InvQty == decimal.Zero && SellQty == decimal.Zero)
		{
			return SellRebate == decimal.Zero;
		}
		return false;
	}
}
