using System.Collections.Generic;

namespace Oblelor.Admin.Api.Reports.CustomersSummary;

public class StatsPerStore
{
    public int IdStore { get; set; }

    public int NbCustomers { get; set; }

    public int NbCustomersNew { get; set; }

    public int NbSales { get; set; }

    public int NbSalesNew { get; set; }

    public decimal TotalSales { get; set; }

    public decimal SalesNewCustomers { get; set; }

    /// <summary>
    /// The region and age maps stay null until a new customer is tallied. Keys are a region id or
    /// an age group, and values are counts.
    /// </summary>
    public Dictionary<int, int> NbCustomerPerRegion { get; set; }

    public Dictionary<int, int> NbCustomerPerAge { get; set; }

    public StatsPerStore(int idStore)
    {
        IdStore = idStore;
    }
}
