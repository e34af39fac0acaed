using System;
using System.Collections.Generic;
using System.Linq;
using Oblelor.Api;
using Pos.Shared;
using WebSite;

namespace Oblelor.Admin.Api.Reports.SalesByDay;

public class AdminApiSalesByDay : AdminApiBaseJson<Nothing, IEnumerable<SalesByStores>>
{
    public AdminApiSalesByDay() : base(Permission.Report, "/admin/api/sales-by-day")
    {
    }

    /// <summary>
    /// Walks every day from the oldest sale up to yesterday, with one daily report per day. Today
    /// is excluded. Each store's list ends up in ascending date order.
    /// </summary>
    public override IEnumerable<SalesByStores> Process(Nothing input)
    {
        Dictionary<int, SalesByStores> salesByIdStore = new Dictionary<int, SalesByStores>();
        Transaction transaction = Transaction.FindOldest(TransactionType.Sales);
        // With no sales yet, returns an empty list.
        if (transaction == null || transaction.DateCreated == DateTime.MinValue)
        {
            return salesByIdStore.Values;
        }
        for (DateTime dateTime = transaction.DateCreated.Date; dateTime < DateTime.Today; dateTime = dateTime.AddDays(1.0))
        {
            Report report = Report.Get(dateTime, ReportType.Daily, ReportScope.All, 0);
            if (report.ReportPerStore == null)
            {
                continue;
            }
            foreach (KeyValuePair<int, ReportForOneStore> reportPerStore in report.ReportPerStore)
            {
                int key = reportPerStore.Key;
                if (!salesByIdStore.TryGetValue(key, out var value))
                {
                    Store store = Db.Stores.Get(key);
                    // Stores no longer found are skipped. Nothing is cached for them, so the
                    // lookup repeats on every day.
                    if (store == null)
                    {
                        continue;
                    }
                    value = new SalesByStores(store);
                    salesByIdStore[key] = value;
                }
                ReportForOneStore storeReport = reportPerStore.Value;
                value.Sales.Add(new Sales
                {
                    Date = dateTime,
                    NbSales = storeReport.NbSales,
                    TotalSales = storeReport.Sales
                });
            }
        }
        return salesByIdStore.Values.OrderBy((SalesByStores s) => s.StoreName);
    }
}
