using System;

namespace Oblelor.Admin.Api.Reports.SalesByDay;

/// <summary>
/// One day's invoice count and sales total for a store.
/// </summary>
public class Sales
{
	public DateTime Date { get; set; }

	public int NbSales { get; set; }

	public decimal TotalSales { get; set; }
}
