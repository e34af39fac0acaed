using Oblelor.Admin.Api.Reports.BuyInvSell;
using Oblelor.Admin.Api.Reports;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using Pos.Shared;

namespace Oblelor.Admin.Api.ReportBuyInvSell
{
    /// <summary>
    /// Builds one inventory report: products matching the filter are bucketed by up to three
    /// grouping levels, then stock, sales, restocks and open supplier orders are summed per bucket.
    /// Holds per-call state, so use one instance per report.
    /// </summary>
    public class ComputeReportInventoryResult
    {
        private DateTime _from;
        private DateTime _to;
        private GroupedByInfo _groupedBy1 = new GroupedByInfo(GroupedBy.Product);
        private GroupedByInfo _groupedBy2;
        private GroupedByInfo _groupedBy3;
        private readonly string UndefinedIdenfitier;
        /// <summary>
        /// Product id to the bucket identifier it was placed in; only products that passed the
        /// filter are here.
        /// </summary>
        private readonly Dictionary<int, string> idProductsToIdentifier = new Dictionary<int, string>();
        /// <summary>
        /// Unit cost per product, used when a sale line has no stored cost; products outside the
        /// filter get 0.
        /// </summary>
        private readonly Dictionary<int, decimal> idProductsToTotalCost = new Dictionary<int, decimal>();
        private readonly Dictionary<string, InventoryReportItem> lookupByIdentifier = new Dictionary<string, InventoryReportItem>();
        private bool _allStores;
        private readonly FilterResult _filterResult;
        private IDatabase _db;
        private FilterOption _filter;

        public ComputeReportInventoryResult(IDatabase db, string undef, FilterOption filter)
        {
            UndefinedIdenfitier = undef;
            this._filter = filter;
            // The filter runs once over every product at construction, so product changes after
            // this are not seen.
            _filterResult = _filter.FilterList(Product.FindAll());
            _db = db;
        }

        private bool IsGroupByDisplayPromoCode(GroupedByInfo groupedBy)
        {
            return groupedBy != null && (groupedBy.Type == GroupedBy.Matrix || groupedBy.Type == GroupedBy.Product);
        }

        public ReportInventoryResult Compute(DateTime from, DateTime to, GroupedByInfo groupedBy1, GroupedByInfo groupedBy2, GroupedByInfo groupedBy3)
        {
            // An empty or missing store filter means every active store; _allStores then keeps the
            // store list out of the title.
            if (this._filter.StoresFilter == null || this._filter.StoresFilter.Count == 0)
            {
                this._filter.StoresFilter = new HashSet<int>(_db.Stores.ActiveStores.Select(store => store.Id));
                this._allStores = true;
            }
            if (groupedBy1 != null)
            {
                this._groupedBy1 = groupedBy1;
            }
            this._groupedBy2 = groupedBy2;
            // The == operator compares Type and IdAttrib, so a repeated grouping level is dropped
            // instead of nesting a level under itself.
            if (this._groupedBy2 == this._groupedBy1)
            {
                this._groupedBy2 = null;
            }
            this._groupedBy3 = groupedBy3;
            if (this._groupedBy3 == this._groupedBy1 || this._groupedBy3 == this._groupedBy2)
            {
                this._groupedBy3 = null;
            }
            this._to = to;
            this._from = from;
            var result = new ReportInventoryResult()
            {
                SubGroup = this._groupedBy2 != null || this._groupedBy3 != null,
                DisplayProductCode = this._groupedBy1.Type == GroupedBy.Product || (
                    this._groupedBy1.Type == GroupedBy.Matrix && Pos.Shared.Settings.Current.GroupBy == GroupProductBy.ParentProductCode
                ) || this.IsGroupByDisplayPromoCode(this._groupedBy2) || this.IsGroupByDisplayPromoCode(this._groupedBy3)
            };
            // Must run first: the sales and order passes look up buckets and costs filled here.
            this.ComputeProductLookups(result);
            this.GetSalesAndRestockStats();
            if (this.lookupByIdentifier.TryGetValue(this.UndefinedIdenfitier, out var undefinedItem) && !result.Groups.Contains(undefinedItem))
            {
                result.Groups.Add(undefinedItem);
            }
            this.GetCurrentSupplierOrderStats();
            result.GroupByTitle = this.ComputeGroupByText(this._groupedBy1);
            result.SubGroupTitle = this.ComputeGroupByText(this._groupedBy2);
            // With three levels, level one and two are joined into the group label, so the headers
            // shift down one level.
            if (this._groupedBy3 != null)
            {
                result.GroupByTitle = result.SubGroupTitle;
                result.SubGroupTitle = this.ComputeGroupByText(this._groupedBy3);
            }
            this.ComputeTitle(result);
            // Buckets with nothing in them are dropped, then sorted by identifier so equal
            // groupings come out in a fixed order.
            result.Groups.RemoveAll(g => g.IsEmpty());
            result.Groups = result.Groups.OrderBy(g => g.Identifier).ToList();
            return result;
        }

        /// <summary>
        /// Adds the still-open quantity of every supplier order line to its product's bucket,
        /// valued at current cost and price.
        /// </summary>
        private void GetCurrentSupplierOrderStats()
        {
            foreach (var order in SupplierOrder.FindAll())
            {
                foreach (var item in order.Items.Where(i => i.QtyRemaining > 0))
                {
                    var idProduct = item.IdProduct;
                    if (this._filterResult.IgnoredProducts.Contains(idProduct))
                    {
                        continue;
                    }
                    // When a filter is active, products outside it are skipped rather than put in
                    // the undefined bucket.
                    if (this._filterResult.FilterApplied && !this.idProductsToIdentifier.ContainsKey(idProduct))
                    {
                        continue;
                    }
                    if (!this.idProductsToIdentifier.TryGetValue(idProduct, out var identifier))
                    {
                        identifier = this.UndefinedIdenfitier;
                        this.idProductsToTotalCost[idProduct] = 0;
                    }
                    // Unlike sales, no undefined bucket is created here, so lines for unknown
                    // products are only counted if sales already made one.
                    if (!this.lookupByIdentifier.TryGetValue(identifier, out var result))
                    {
                        continue;
                    }
                    result.OrderQty += item.QtyRemaining;
                    var product = Product.Cache(idProduct);
                    if (product != null)
                    {
                        result.OrderTotalCost += item.QtyRemaining * product.CostTotal;
                        result.OrderTotalSold += item.QtyRemaining * product.Price;
                    }
                }
            }
        }

        /// <summary>
        /// The identifier joins the raw keys of each level with no separator; the display labels
        /// are kept apart in Group and SubGroup.
        /// </summary>
        private ProductGroup GetIdentifier(Product product)
        {
            var result = new ProductGroup();

            var group1 = this.GetIdentifier(product, this._groupedBy1) ?? UndefinedIdenfitier;
            string group2 = null;
            string group3 = null;
            result.Group = this.GetDisplayIdentifier(product, this._groupedBy1) ?? UndefinedIdenfitier;

            if (this._groupedBy2 != null)
            {
                group2 = this.GetIdentifier(product, this._groupedBy2) ?? UndefinedIdenfitier;
                var group2Title = this.GetDisplayIdentifier(product, this._groupedBy2) ?? UndefinedIdenfitier;
                result.SubGroup = group2Title;
                if (this._groupedBy3 != null)
                {
                    // group3 is still null here, so this is just the level-three key.
                    group3 = group3 + (this.GetIdentifier(product, this._groupedBy3) ?? UndefinedIdenfitier);
                    result.Group += " - " + group2Title;
                    result.SubGroup = group3;
                }
            }
            result.Identifier = group1 + group2 + group3;
            return result;
        }

        private void ComputeProductLookups(ReportInventoryResult result)
        {
            foreach (var product in _filterResult.MatchingProducts)
            {
                var group = this.GetIdentifier(product);
                if (!this.lookupByIdentifier.TryGetValue(group.Identifier, out var res))
                {
                    res = new InventoryReportItem(group);
                    if (result.DisplayProductCode)
                    {
                        res.Code = product.Code;
                        res.CodeSupplier = product.CodeSupplier;
                        res.Barcode = product.BarCode;
                    }
                    this.lookupByIdentifier[group.Identifier] = res;
                    result.Groups.Add(res);
                }
                var totalCost = product.CostTotal;
                this.idProductsToTotalCost[product.Id] = totalCost;

                // Only inventory products carry stock; other types get a bucket but no stock
                // figures.
                if (product.Type == ProductType.InventoryProduct)
                {
                    var inventoryQty = 0m;
                    foreach (var idStore in this._filter.StoresFilter)
                    {
                        inventoryQty += product.GetInventoryForStore(idStore).Qty;
                    }
                    res.InvQty += inventoryQty;
                    res.InvTotalCost += inventoryQty * totalCost;
                    res.InvTotalSold += inventoryQty * product.Price;
                }
                // Add throws on a duplicate product id, so MatchingProducts must list each product
                // once.
                this.idProductsToIdentifier.Add(product.Id, res.Identifier);
                Product.CacheAdd(product);
                this.lookupByIdentifier[res.Identifier] = res;
            }
        }

        /// <summary>
        /// Reads sale, restock and transfer lines in the date range for the chosen stores and adds
        /// them to the buckets.
        /// </summary>
        private void GetSalesAndRestockStats()
        {
            var undefined = new ProductGroup()
            {
                Identifier = UndefinedIdenfitier,
                Group = UndefinedIdenfitier
            };
            if (this._groupedBy2 != null)
            {
                undefined.SubGroup = UndefinedIdenfitier;
            }
            // A filter that matched no products, or no store, would make an empty IN list, so the
            // query is skipped.
            if (this._filterResult.FilterApplied && this.idProductsToIdentifier.Count == 0 || this._filter.StoresFilter.Count == 0)
            {
                return;
            }
            var sb = new StringBuilder();
            // Store ids and product ids are integers joined straight into the SQL text; only the
            // dates go through parameters.
            sb.AppendFormat(@"select idproduct, Qty, UnitPrice, discount,[order].[Type], [order].IsWeb,orderLine.cost
                from OrderLine (nolock) inner join [order] (nolock) on [OrderLine].idOrder = [order].id

                where [order].DateCreated > @pFrom and DateCreated < @pTo
                and (idstore in ({0}))
                and (type ={1} or type = {2} or type = {3})", string.Join(",", this._filter.StoresFilter), 1, 2, 4);
            if (this._filterResult.FilterApplied)
            {
                sb.Append($"and (idproduct in ({string.Join(",", this.idProductsToIdentifier.Keys)}))");
            }

            using (var conn = WebSite.Sql.GetConnection())
            using (var comm = WebSite.Sql.CreateCommand(conn, sb.ToString()))
            {
                WebSite.Sql.AddParameter(comm, "@pFrom", this._from);
                WebSite.Sql.AddParameter(comm, "@pTo", this._to);
                using (var reader = comm.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var idProduct = WebSite.Sql.DbNullToInt(reader["idproduct"]);
                        if (this._filterResult.IgnoredProducts.Contains(idProduct))
                        {
                            continue;
                        }
                        if (!this.idProductsToIdentifier.TryGetValue(idProduct, out var identifier))
                        {
                            identifier = this.UndefinedIdenfitier;
                            this.idProductsToTotalCost[idProduct] = 0;
                        }
                        if (!this.lookupByIdentifier.TryGetValue(identifier, out var result))
                        {
                            // Sale lines for products with no bucket all go into one undefined
                            // bucket, made on first use.
                            if (!this.lookupByIdentifier.TryGetValue(this.UndefinedIdenfitier, out result))
                            {
                                result = new InventoryReportItem(undefined);
                                this.lookupByIdentifier[this.UndefinedIdenfitier] = result;
                            }
                        }
                        var qty = WebSite.Sql.DbNullToDecimal(reader["qty"]);
                        var price = WebSite.Sql.DbNullToDecimal(reader["UnitPrice"]);
                        var rebate = WebSite.Sql.DbNullToDecimal(reader["discount"]);
                        var type = (TransactionType)WebSite.Sql.DbNullToInt(reader["type"]);
                        var cost = WebSite.Sql.DbNullToDecimal(reader["cost"]);
                        // A stored cost of 0 falls back to qty times the unit cost; e.g. 3 units
                        // at 4.50 give 13.50.
                        if (cost == 0)
                        {
                            cost = qty * this.idProductsToTotalCost[idProduct];
                        }
                        if (type == TransactionType.Sales)
                        {
                            if (this._filter.IsSaleOnlineOnly && !WebSite.Sql.DbNullToBool(reader["IsWeb"])) // Filter non web sale
                            {
                                continue;
                            }
                            result.SellQty += qty;
                            result.SellRebate += rebate;
                            result.SellSold += price * qty;
                            result.SellCost += cost;
                        }
                        else if (type == TransactionType.ReStock || type == TransactionType.Transfer)
                        {
                            // Restock and transfer quantities are flipped in sign, and the cost
                            // with them, so a stored -5 reads as 5 bought.
                            qty = -qty;
                            result.BuyQty += qty;
                            result.BuyTotalSold += qty * price;
                            result.BuyTotalCost += -cost;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Column header for one grouping level; null when that level is not used.
        /// </summary>
        private string ComputeGroupByText(GroupedByInfo g)
        {
            if (g == null) return null;
            switch (g.Type)
            {
                case GroupedBy.Cat1:
                    return Translation.GetText("CategoryPrimary", Translation.Format.LowerCase);

                case GroupedBy.Cat2:
                    return Translation.GetText("Category", Translation.Format.LowerCase);

                case GroupedBy.Brand:
                    return Translation.GetText("Brand", Translation.Format.LowerCase);

                case GroupedBy.Supplier:
                    return Translation.GetText("Supplier", Translation.Format.LowerCase);

                case GroupedBy.Product:
                    return Translation.GetText("GlobalProduct", Translation.Format.LowerCase);

                case GroupedBy.Matrix:
                    return Translation.GetText("GlobalProduct", Translation.Format.LowerCase) + " (" + Translation.GetText("variant") + ")";

                case GroupedBy.Attrib:
                    var att = _db.Attributs.Cache(g.IdAttrib);
                    // An attribute missing from the cache falls back to its id, e.g. "Attrib #12".
                    return att?.Name ?? $"Attrib #{g.IdAttrib}";

                default:
                    return "???";
            }
        }

        private void ComputeTitle(ReportInventoryResult result)
        {
            StringBuilder title = new StringBuilder();
            title.Append(Translation.GetText("report", Translation.Format.CapitalizedFirstLetter));

            if (this._filter.CatsFilter?.Count > 0)
                title.Append(" " + string.Join(", ", this._filter.CatsFilter.Select(idcat =>
                {
                    return this._db.Categories.Get(idcat)?.Title;
                })));
            // Brand and supplier ids are looked up as categories too.
            if (this._filter.BrandsFilter?.Count > 0)
                title.Append(" " + string.Join(", ", this._filter.BrandsFilter.Select(idcat =>
                {
                    return this._db.Categories.Get(idcat)?.Title;
                })));
            if (this._filter.SuppliersFilter?.Count > 0)
                title.Append(" " + string.Join(", ", this._filter.SuppliersFilter.Select(idcat =>
                {
                    return this._db.Categories.Get(idcat)?.Title;
                })));

            // _to is treated as exclusive, so the shown end date is one day earlier; a single-day
            // range shows only one date.
            var to = this._to.AddDays(-1);
            if (this._from == to)
            {
                title.Append(" " + UtilWeb.DateToString(this._from) + " ");

            }
            else
            {
                title.Append(" " + Translation.GetText("from") + " " + UtilWeb.DateToString(this._from) + " " + Translation.GetText("to") + " " + UtilWeb.DateToString(to));
            }

            title.Append(" " + Translation.GetText("by") + " ");
            title.Append(result.GroupByTitle);
            if (!this._allStores && this._filter.StoresFilter.Count > 0)
            {
                title.Append(" " + Translation.GetText("GlobalFor") + " " + string.Join(", ", this._filter.StoresFilter.Select(this._db.Stores.GetStoreName)));
            }

            result.Title = title.ToString();
        }

        private string GetIdentifier(Product product, GroupedByInfo groupedByInfo)
        {
            // Returns null when the product has no value for the level, and the caller swaps in
            // the undefined identifier.
            switch (groupedByInfo.Type)
            {
                case GroupedBy.Brand:
                    return product.CategoryBrandStr;

                case GroupedBy.Cat1:
                    return this._db.Categories.Get(product.IdCategoryRoot)?.Title;

                case GroupedBy.Cat2:
                    return this._db.Categories.Get(product.IdCategoryDefault)?.GetTitleFull();

                case GroupedBy.Matrix:
                    return product.GroupByKey;

                case GroupedBy.Attrib:
                    return product.GetAttributValuesCompleteStr(groupedByInfo.IdAttrib);

                case GroupedBy.Product:
                    return product.Id.ToString();
                case GroupedBy.Supplier:
                    // Only the product's first effective distributor counts; with none, the lookup
                    // uses the default int 0.
                    return this._db.Categories.Get(product.DistributorsEffective.FirstOrDefault())?.Title;
                default:
                    return product.Id.ToString();
            }
        }

        /// <summary>
        /// For the product level the label is the title, but the key stays the id so products with
        /// the same title stay apart.
        /// </summary>
        private string GetDisplayIdentifier(Product product, GroupedByInfo groupedByInfo)
        {
            if (groupedByInfo.Type == GroupedBy.Product)
            {
                return product.Title;
            }
            return GetIdentifier(product, groupedByInfo);
        }

    }

    public class ReportInventoryResult
    {
        public string Title;
        public string GroupByTitle;
        public string SubGroupTitle;
        public bool SubGroup;
        public bool DisplayProductCode;
        public List<InventoryReportItem> Groups = new List<InventoryReportItem>();
    }
}
