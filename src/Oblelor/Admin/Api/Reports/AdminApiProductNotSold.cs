/*
 * Serves an admin report listing products that still have stock but have not sold since a cutoff
 * date. Process checks report permission and store access, then works out the cutoff. It scans
 * every product, skipping those sold after the cutoff and those without positive inventory. Each
 * product that remains becomes a flat element holding its cost, inventory and key dates.
 */
using Pos.Shared;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Web;
using System.Web.SessionState;
using Oblelor.Api;
using static Oblelor.Admin.Api.Reports.AdminApiProductNotSold;

namespace Oblelor.Admin.Api.Reports
{
    public class AdminApiProductNotSold : ApiObject<ProductNotSoldQuery, List<ProductNotSoldElement>>, IReadOnlySessionState
    {
        public AdminApiProductNotSold() : base("/admin/api/report/product-not-sold") { }

        public override List<ProductNotSoldElement> Process(ProductNotSoldQuery query)
        {
            // Both checks run before any product is read, so a denied caller gets an exception and
            // no partial data.
            if (!WebSite.SessionVariable.HasPermission(Permission.Report))
            {
                throw new OblelorErrorException("PermissionDenied", "The current employee connected", "Permission", Permission.Report.ToString());
            }

            if (!WebSite.SessionVariable.HasAccess(query.IdStore))
            {
                throw new OblelorErrorException("PermissionDenied", $"Permission missing for store {query.IdStore}");
            }

            var from = WebSite.Admin.AdminReportUtil.ParseDate(query.From);
            // A MinValue from ParseDate makes the report fall back to a default cutoff.
            if(from == DateTime.MinValue)
            {
                // Gives the first day of this month, one year back. For example, on 15 March,
                // AddDays(-14) gives 1 March, and AddMonths(-12) gives 1 March of the previous
                // year.
                from = DateTime.Today.AddDays(-(DateTime.Today.Day - 1)).AddMonths(-12);
            }

            var result = new List<ProductNotSoldElement>();

            foreach (var product in Product.FindAll())
            {
                // A product that has never sold (MinValue) is kept. Because the comparison is
                // strict, a sale exactly at the cutoff also keeps the product.
                if (product.DateSales != DateTime.MinValue && product.DateSales > from)
                {
                    continue;
                }

                // IdStore 0 means the total across all stores. Any other value uses only that
                // store's stock, counting quantity in transfer.
                var inventory = query.IdStore == 0 ?
                         product.GetInventoryTotal(0) :
                       product.GetInventoryForStore(query.IdStore).QtyInStockOrInTransfer;

                // Products with zero or negative inventory are left out.
                if (inventory > 0)
                {
                    result.Add(new ProductNotSoldElement(product, inventory));
                }
            }
            return result;
        }
        public class ProductNotSoldQuery
        {
            public int IdStore { get; set; }
            public string From { get; set; }
        }

        public class ProductNotSoldElement
        {
            public string Code;
            public string CategoryBrandStr;
            public string Title;
            public decimal Cost;
            public decimal Inv;
            public DateTime DateCreated { get; set; }
            public DateTime DateSales;
            public DateTime DateReStocked;

            public ProductNotSoldElement(Product product, decimal inv)
            {
                Code = product.Code;
                Inv = inv;
                CategoryBrandStr = product.CategoryBrandStr;
                Title = product.Title;
                // Cost is filled from the product's CostTotal.
                Cost = product.CostTotal;
                DateCreated = product.DateCreated;
                DateSales = product.DateSales;
                DateReStocked = product.DateReStocked;
            }
        }
    }
}
