using System.Collections.Generic;
using Pos.Shared;

namespace Oblelor.Admin.Api.Reports.CustomersSummary;

public class ApiCustomersSummaryResponse
{
    private readonly Dictionary<int, StatsPerStore> _perStores = new Dictionary<int, StatsPerStore>();

    public TimeRange TimeRange { get; set; }

    public int NbCustomersTotal { get; set; }

    public int NbCustomersNew { get; set; }

    public int NbCustomers { get; set; }

    public IEnumerable<StatsPerStore> PerStores => _perStores.Values;

    public IEnumerable<StoreNameAndId> Stores { get; set; }

    public IEnumerable<AdminRegion> Regions { get; set; }

    /// <summary>
    /// Creates a store's stats on first use, so PerStores lists only stores with at least one sale
    /// carrying a customer id.
    /// </summary>
    public StatsPerStore GetPerStore(int idStore)
    {
        if (!_perStores.TryGetValue(idStore, out var value))
        {
            value = new StatsPerStore(idStore);
            _perStores.Add(idStore, value);
        }
        return value;
    }
}
