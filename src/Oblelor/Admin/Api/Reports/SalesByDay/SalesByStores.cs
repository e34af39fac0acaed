using System.Collections.Generic;

namespace Oblelor.Admin.Api.Reports.SalesByDay;

public class SalesByStores
{
	public int IdStore { get; set; }

	public string StoreName { get; set; }

	/// <summary>
	/// Starts empty and is filled in date order by AdminApiSalesByDay.
	/// </summary>
	public List<Sales> Sales { get; set; } = new List<Sales>();

	public SalesByStores(Store store)
	{
		IdStore = store.Id;
		StoreName = store.NameNotNull;
	}
}
