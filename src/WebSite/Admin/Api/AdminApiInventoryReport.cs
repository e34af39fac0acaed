using Oblelor;
using Oblelor.Admin.Api.Reports;
using Oblelor.Api;
using Oblelor.Database;
using Pos.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Web;

namespace WebSite.Admin.Api
{
    /// <summary>
    /// Stock value per active store, grouped by the group1 query option. Each Presentation lists
    /// one InventoryPerStore per store, in the same order as Stores, so clients match them by
    /// index.
    /// </summary>
    internal class AdminApiInventoryReport : ApiBaseJson
    {
        public override string HandlerPath => "admin/api/inventory/report";

        public AdminApiInventoryReport() : base(true)
        {
        }

        public override object _ProcessRequest(HttpContext context)
        {
            var result = new InventoryReportResult();
            result.Presentations = new List<Presentation>();

            var g = AdminReportUtil.GetGroupByFromQueryString(context.Request.QueryString, "group1");

            var stores = Db.Stores.ActiveStores;
            result.Stores = stores.Select(s => s.ToString()).ToList();

            // This is assigned inside the GroupBy key selector. Grouping runs over every product
            // before the first group is yielded, so it is set by the time the loop needs it. It
            // stays null only when there are no products and therefore no groups.
            Func<Pos.Shared.Product, string> getPresentationTitle = null;
            var groups = Pos.Shared.Product.FindAll().GroupBy(p =>
            {
                switch (g?.Type ?? GroupedBy.None)
                {
                    case GroupedBy.Cat1:
                        getPresentationTitle = product =>
                        {
                            var cat = Db.Categories.Get(product.IdCategoryRoot);

                            if (cat == null || cat.Id == 1)
                                return "[sans catégorie]";

                            return cat.Title;
                        };

                        return p.IdCategoryRoot.ToString();
                    case GroupedBy.Cat2:
                        getPresentationTitle = product =>
                        {
                            var cat = Db.Categories.Get(product.IdCategoryDefault);

                            if (cat == null || cat.Id == 1)
                                return "[sans catégorie]";

                            return cat.GetTitleFull();
                        };

                        // Products whose default category is missing or is the root all share key
                        // "0".
                        var category = Db.Categories.Get(p.IdCategoryDefault);

                        if (category == null || category.Id == 1)
                            return "0";

                        return p.IdCategoryDefault.ToString();
                    case GroupedBy.Supplier:
                        getPresentationTitle = product =>
                        {
                            var name = product.CategorySupplierStr;

                            if (string.IsNullOrWhiteSpace(name))
                                return "[Sans fournisseur]";

                            return name;
                        };

                        // A null supplier string forms its own group. Empty and whitespace names
                        // form separate groups, yet all of them get the same title.
                        return p.CategorySupplierStr;
                    case GroupedBy.Brand:
                        getPresentationTitle = product =>
                        {
                            var name = product.CategoryBrandStr;

                            if (string.IsNullOrWhiteSpace(name))
                                return "[Sans Marques]";

                            return name;
                        };

                        return p.CategoryBrandStr;
                    case GroupedBy.Matrix:
                        getPresentationTitle = product => product.GetTitleNoExtra();

                        return p.GroupByKeyOrId;
                    case GroupedBy.Attrib:
                        // A null attribute value maps to "", so those products share one group.
                        getPresentationTitle = product => product.GetAttributValuesStr(g.IdAttrib) ?? "";

                        return p.GetAttributValuesStr(g.IdAttrib) ?? "";
                    default:
                        getPresentationTitle = product => product.TitleFull;

                        // With no grouping, each product is its own group.
                        return p.Id.ToString();
                }
            });

            foreach (var productGroup in groups)
            {
                var presentation = new Presentation();
                if (getPresentationTitle != null)
                    presentation.Title = getPresentationTitle(productGroup.FirstOrDefault());

                if (presentation.Stores == null)
                    presentation.Stores = new List<InventoryPerStore>();

                foreach (var store in stores)
                {
                    var ips = new InventoryPerStore();
                    presentation.Stores.Add(ips);

                    foreach (var product in productGroup)
                    {
                        var qtyInStockTransfer = product.GetInventoryForStore(store.Id).QtyInStockOrInTransfer;

                        // Only inventory products with positive stock (in stock or in transfer)
                        // and a price that is not negative are counted.
                        if (qtyInStockTransfer <= 0)
                            continue;

                        if (product.Type != ProductType.InventoryProduct)
                            continue;

                        if (product.Price < 0)
                            continue;

                        // A product counts only if it has a cost or a defined price. For example,
                        // 3 units at cost 4.50 and price 10 add NbItems 3, Cost 13.50, Sale 30,
                        // and 13.50 to Total.
                        if (product.CostTotal != 0 || product.IsPriceDefined)
                        {
                            ips.NbItems += qtyInStockTransfer;
                            ips.Cost += qtyInStockTransfer * product.CostTotal;
                            ips.Sale += qtyInStockTransfer * product.Price;
                            // Total sums cost across all stores and groups. Sale has no overall
                            // total.
                            result.Total += qtyInStockTransfer * product.CostTotal;
                        }
                    }
                }

                result.Presentations.Add(presentation);
            }

            return result;
        }

        /// <summary>
        /// The DataMember Order values fix the order of the fields in the serialized output.
        /// </summary>
        [DataContract]
        public class InventoryReportResult
        {
            [DataMember(Order = 2)]
            public List<string> Stores;

            [DataMember(Order = 3)]
            public List<Presentation> Presentations;

            [DataMember(Order = 4)]
            public decimal Total { get; set; }
        }

        [DataContract]
        public class Presentation
        {
            public override string ToString()
            {
                return Title ?? "[no title]";
            }

            [DataMember(Order = 1)]
            public string Title;

            [DataMember(Order = 2)]
            public List<InventoryPerStore> Stores;
        }

        [DataContract]
        public class InventoryPerStore 
        {
            [DataMember(Order = 2)]
            public decimal NbItems;

            [DataMember(Order = 3)]
            public decimal Cost;

            [DataMember(Order = 4)]
            public decimal Sale;
        }
    }
}
