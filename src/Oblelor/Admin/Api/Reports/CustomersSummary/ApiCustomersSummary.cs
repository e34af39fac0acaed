using System;
using System.Collections.Generic;
using System.Linq;
using Oblelor.Admin.Api.Reports.Adjustment;
using Oblelor.Admin.Api.Reports.BuyInvSell;
using Oblelor.Api;
using Pos.Shared;
using WebSite.Admin;

namespace Oblelor.Admin.Api.Reports.CustomersSummary;

public class ApiCustomersSummary : AdminApiBaseJson<ApiCustomersSummaryRequest, ApiCustomersSummaryResponse>
{
    private readonly Settings _settingsRegion;

    private readonly DatabaseStore _storeSubDb;

    private ApiCustomersSummaryRequest _request;

    private readonly ApiCustomersSummaryResponse _response;

    public const int IdStoreWeb = -1;

    private readonly HashSet<int> _newCustomersAlreadyCounted = new HashSet<int>();

    private readonly HashSet<int> _customersAlreadyCounted = new HashSet<int>();

    private readonly Dictionary<int, StoreNameAndId> _stores = new Dictionary<int, StoreNameAndId>();

    public ApiCustomersSummary() : base(Permission.Report, "/admin/api/customers/summary")
    {
        _response = new ApiCustomersSummaryResponse();
        _settingsRegion = Pos.Shared.Settings.Current;
        _storeSubDb = Db.Stores;
    }

    /// <summary>
    /// New means the customer was created inside the requested range.
    /// </summary>
    private bool IsNewCustomer(Customer customer)
    {
        return _request.TimeRange.Include(customer.DateCreated);
    }

    public override ApiCustomersSummaryResponse Process(ApiCustomersSummaryRequest request)
    {
        _request = request;
        // An unset start falls back to the previous month.
        if (_request.TimeRange.From == DateTime.MinValue)
        {
            _request.TimeRange = TimeRange.GetPreviousMonth();
        }
        _response.TimeRange = _request.TimeRange;
        IEnumerable<Transaction> transactions = Transaction.FindByDate(_request.TimeRange.From, _request.TimeRange.To, TransactionType.Sales);
        foreach (Transaction item in transactions)
        {
            // Sales without a customer id are ignored entirely. Those whose customer record is
            // missing still count toward store sales.
            if (item.IdCustomer != 0)
            {
                int idStore = item.IdStore;
                // Web sales are pooled under IdStoreWeb (-1) whatever their store.
                if (item.IsWeb)
                {
                    idStore = IdStoreWeb;
                }
                if (!_stores.ContainsKey(idStore))
                {
                    _stores.Add(idStore, new StoreNameAndId(idStore, (idStore == IdStoreWeb) ? "Web" : _storeSubDb.GetStoreName(idStore)));
                }
                StatsPerStore perStore = _response.GetPerStore(idStore);
                perStore.NbSales++;
                perStore.TotalSales += item.NetSales;
                Customer customer = item.Customer;
                if (customer == null)
                {
                    continue;
                }
                // A customer is counted once overall, under the store of their first sale in the
                // range.
                if (_customersAlreadyCounted.Add(item.IdCustomer))
                {
                    perStore.NbCustomers++;
                    _response.NbCustomers++;
                }
                if (!IsNewCustomer(customer))
                {
                    continue;
                }
                // Every sale by a new customer counts here. The new-customer, region and age
                // tallies below happen once per customer.
                perStore.NbSalesNew++;
                perStore.SalesNewCustomers += item.NetSales;
                if (!_newCustomersAlreadyCounted.Add(customer.Id))
                {
                    continue;
                }
                perStore.NbCustomersNew++;
                _response.NbCustomersNew++;
                if (_settingsRegion.EnableRegion)
                {
                    _response.Regions = AdminRegion.All;
                    int regionFromCity = _settingsRegion.GetRegionFromCity(customer.City);
                    Pos.Shared.Util.AddToDictionary(perStore.NbCustomerPerRegion ?? (perStore.NbCustomerPerRegion = new Dictionary<int, int>()), regionFromCity, 1);
                }
                if (customer.BirthDay.Year != DateTime.MinValue.Year)
                {
                    // Age uses years only, rounded down to a multiple of five: a difference of 37
                    // falls in group 35.
                    int ageGroup = DateTime.Today.Year - customer.BirthDay.Year;
                    ageGroup -= ageGroup % 5;
                    Pos.Shared.Util.AddToDictionary(perStore.NbCustomerPerAge ?? (perStore.NbCustomerPerAge = new Dictionary<int, int>()), ageGroup, 1);
                }
            }
        }
        // Counts all customers, not just those with sales in the range.
        _response.NbCustomersTotal = Db.Customers.Find().Count;
        // Web comes first, then stores by name.
        _response.Stores = from s in _stores.Values
                           orderby s.IdStore == IdStoreWeb descending, s.StoreName
                           select s;
        return _response;
    }
}
