using Oblelor.Api;
using Pos.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Web;
using System.Web.SessionState;

namespace Oblelor.Admin.Api.Reports
{
    /// <summary>
    /// Returns one row per sale line in the date range, for the stores and product filters in the
    /// query string.
    /// </summary>
    public class SalesDetailsHandler : ApiBaseJson
    {
        public new const string Url = "Admin/SalesDetails";

        public override string HandlerPath => Url;

        public SalesDetailsHandler() : base(true) { }

        public override object _ProcessRequest(HttpContext context)
        {
            WebSite.Admin.AdminReportUtil.GetDateFromTo(context, out var from, out var to, AdminReportDefaultTimeFrame.Today, true);
            var results = new List<SaleDetailsResult>();
            var filter = new FilterOption(Db.Attributs, context.Request.QueryString, WebSite.SessionVariable.CurrentEmployee);
            foreach (var invoice in Transaction.FindByDate(from, to, TransactionType.Sales, filter.StoresFilter))
            {
                invoice.LoadLines();

                foreach (var invoiceLine in invoice.Lines)
                {
                    // This code marks deposit lines, which are not reported as sales.
                    if(invoiceLine.ProductCode == "DepotSecurite")
                    {
                        continue;
                    }

                    var item = new SaleDetailsResult();

                    var product = invoiceLine.Product;
                    if (product != null)
                    {
                        // Product-filtered lines are dropped; lines with no product are dropped
                        // only when a category, brand or supplier filter is set.
                        if (filter.IsFiltered(product))
                        {
                            continue;
                        }

                        item.Category = product.CategoryStr;

                        if (!product.Active)
                        {
                            item.IsInactiv = true;
                        }
                        else if(product.Type == ProductType.InventoryProduct)
                        {
                            var inventory = product.GetInventoryForStore(invoice.IdStore);
                            // Out of stock here means on hand, in transfer and on order together
                            // are zero or less in the invoice's store.
                            item.IsOutOfStock = inventory.QtyInStockOrInTransfer + inventory.QtyOrdered <= 0;
                        }

                        item.Cost = invoiceLine.GetCostTotal(product);
                    }
                    else if(filter.CatsFilter != null || filter.BrandsFilter != null || filter.SuppliersFilter != null)
                    {
                        continue;
                    }

                    // Sent as UTC so the client can convert it to local time.
                    item.Date = invoice.DateCreated.ToUniversalTime();
                    item.Invoice = invoice.Id;
                    item.Name = invoice.Customer?.Name;
                    item.Title = invoiceLine.Desc;

                    item.Price = invoiceLine.SubTotal;
                    item.Qty = invoiceLine.Qty;
                    // Discount as a share of the line's gross; e.g. 5 off 2 times 25 gives 0.1.
                    // SafeDivision covers a zero gross.
                    item.RebatePercentage = Util.SafeDivision(invoiceLine.Discount, invoiceLine.Qty * invoiceLine.UnitPrice); ;
                    item.IsWeb = invoice.IsWeb;
                    item.Employee = invoice.ServedByEmployeeBy;
                    item.Store = Db.Stores.GetStoreName(invoice.IdStore);
                    item.WebUrl = invoice.GetWebUrl(false);
                    results.Add(item);
                }
            }

            return results;
        }
    }
    [DataContract]
    public class SaleDetailsResult
    {
        [DataMember]
        public int Invoice { get; set; }
        [DataMember]
        public string Store { get; set; }
        [DataMember]
        public string WebUrl { get; set; }
        /// <summary>
        /// With EmitDefaultValue false, zero numbers and false flags are left out of the output, so
        /// readers must treat missing as zero or false.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Name { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal Price { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal Qty { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal Cost { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Title { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Category { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public decimal RebatePercentage { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public bool IsOutOfStock { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public bool IsInactiv { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public bool IsWeb { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Employee { get; set; }
        [DataMember]
        public DateTime Date { get; set; }
    }
}
