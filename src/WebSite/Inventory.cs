/*
 * Holds the sales, tax, cost, payment and inventory figures of a store report as serializable data
 * contracts, and derives totals, margins and averages from them. Per-category sales, quantities
 * and costs are not serialized: ComputeSalesAndCostPerCategory builds them lazily, once, from the
 * per-product tables and the product cache, and the GetXByCategory readers call it first. Add
 * merges another report into this one, summing scalars and merging dictionaries, and it builds
 * both reports' category tables before the per-product tables change. Inventory figures are merged
 * separately through AddInventory.
 */
using Oblelor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace WebSite
{
    [DataContract]
    public class InventoryAdjustement
    {
        [DataMember(Order = 1)]
        public int IdProduct { get; set; }
        [DataMember(Order = 2)]
        public decimal Qty { get; set; }
        [DataMember(Order = 3)]
        public string Employee { get; set; }
        [DataMember(Order = 4)]
        public int IdStore { get; set; }
        [DataMember(Order = 5)]
        public string Category { get; set; }
        /// <summary>
        /// Qty is stored as a positive amount removed, so the stock change is its negation: a Qty
        /// of 3 gives a QtyChange of -3.
        /// </summary>
        public decimal QtyChange => -Qty;
        /// <summary>
        /// Values the adjustment at the cached product's total cost times the stock change, e.g.
        /// CostTotal 10 and Qty 3 give -30. An id with no cached product values at zero.
        /// </summary>
        public decimal Total
        {
            get
            {
                Pos.Shared.Product p = Pos.Shared.Product.Cache(IdProduct);
                if (p == null)
                    return decimal.Zero;

                return p.CostTotal * QtyChange;
            }
        }
    }

    [DataContract]
    public class ReportForOneStore
    {
        [DataMember(Order = 1)]
        public int IdStore;
        /// <summary>
        /// Not a data member, so it is not serialized and a deserialized report gets the default
        /// database again. Only ToString reads it, to look up the store name.
        /// </summary>
        public IDatabase Db = GlobalDb.DefaultNotNull;
        [DataMember(Order = 46)]
        public decimal TotalDiscount;
        [DataMember(Order = 3)]
        public decimal Sales;
        [DataMember(Order = 4)]
        public int NbSales;
        [DataMember(Order = 5)]
        public int NbItems;
        [DataMember(Order = 29)]
        public decimal Tax1;
        [DataMember(Order = 30)]
        public decimal Tax2;
        [DataMember(Order = 44)]
        [ProtoBuf.ProtoMap(DisableMap = true)] // protobuf-net 2.4 cannot compile a map of structs
        public Dictionary<char, Taxes> TaxesPerCustomer;
        [DataMember(Order = 45)]
        [ProtoBuf.ProtoMap(DisableMap = true)]
        public Dictionary<char, Taxes> TaxesPerProduct;
        [DataMember(Order = 6)]
        public Dictionary<int, decimal> SalesPerProduct;
        [DataMember(Order = 31)]
        public Dictionary<int, decimal> QtySoldPerProduct;
        [DataMember(Order = 25)]
        public Dictionary<int, decimal> CostPerProduct;
        [DataMember(Order = 24)]
        public decimal CostMaterial;
        [DataMember(Order = 40)]
        public decimal CostShipping;
        [DataMember(Order = 41)]
        public decimal CostCustoms;
        [DataMember(Order = 42)]
        public decimal CostBuild;
        [DataMember(Order = 43)]
        public decimal CostLabor;

        /// <summary>
        /// NetSales already subtracts GiftCardSold, so adding it back cancels it out. With Sales
        /// 100, GiftCardSold 20 and Shipping 5, NetSales is 85 and Total is 105 plus the net
        /// deposit and both taxes.
        /// </summary>
        public decimal Total => NetSales + GiftCardSold + SecurityDepositTotal + Tax1 + Tax2;

        /// <summary>
        /// Sum of the five cost components, which is what NetSales is compared against in Profit.
        /// </summary>
        public decimal CostTotal => CostMaterial + CostShipping + CostCustoms + CostBuild + CostLabor;

        /// <summary>
        /// Keyed by category id. Filled only through AddInventory, never by Add.
        /// </summary>
        [DataMember(Order = 7)]
        public Dictionary<int, decimal> InventoryPerCategory;
        [DataMember(Order = 10)]
        public List<InventoryAdjustement> Adjustements;
        /// <summary>
        /// Creates and stores an empty list on first read, so callers can append without a null
        /// check. Add depends on this on both sides of the merge.
        /// </summary>
        public List<InventoryAdjustement> AdjustementsNotNull
        {
            get
            {
                if (Adjustements == null)
                    Adjustements = new List<InventoryAdjustement>();

                return Adjustements;
            }
        }
        [DataMember(Order = 20)]
        public decimal TotalInventory { get; set; }
        [DataMember(Order = 28)]
        public decimal SecurityDepositSold;
        [DataMember(Order = 37)]
        public decimal SecurityDepositUsed;
        [DataMember(Order = 26)]
        public decimal InventoryInTransfer { get; set; }
        [DataMember(Order = 21)]
        public decimal GiftCardSold { get; set; }
        [DataMember(Order = 22)]
        public decimal GiftCardUsed { get; set; }
        [DataMember(Order = 48)]
        public decimal AmountPayWithPoints { get; set; }
        [DataMember(Order = 47)]
        public decimal PreparationFee { get; set; }
        [DataMember(Order = 23)]
        public decimal Shipping { get; set; }
        [DataMember(Order = 27)]
        public List<Pos.Shared.CashierCounts> Cashiers { get; set; }

        /// <summary>
        /// Deposits taken minus deposits given back, e.g. 50 sold and 20 used give 30.
        /// </summary>
        public decimal SecurityDepositTotal => SecurityDepositSold - SecurityDepositUsed;
        [DataMember(Order = 35)]
        public decimal TotalRefund { get; set; }
        [DataMember(Order = 38)]
        public decimal TotalSupplierOrder { get; set; }

        //Dérivés
        public Dictionary<int, decimal> SalesPerCategory;
        /// <summary>
        /// Unlike SalesPerCategory, this table gets no entry for bucket 0, so products without a
        /// category contribute sales and quantity but no cost at category level.
        /// </summary>
        public Dictionary<int, decimal> CostPerCategory;
        public Dictionary<int, decimal> QtyPerCategory;
        public Dictionary<string, decimal> AdjustementPerCategory;

        /// <summary>
        /// A null table or an unknown category both give zero, because TryGetValue leaves the out
        /// value at its default.
        /// </summary>
        public decimal GetInventory(int idCategory)
        {
            if (InventoryPerCategory == null)
                return decimal.Zero;

            decimal qty;
            InventoryPerCategory.TryGetValue(idCategory, out qty);
            return qty;
        }
        /// <summary>
        /// Margin ratio of net sales: with NetSales 200 and CostTotal 150 it returns 0.25. The zero
        /// guard tests Sales, not NetSales.
        /// </summary>
        public decimal Profit
        {
            get
            {
                if (Sales == decimal.Zero)
                    return decimal.Zero;
                return Pos.Shared.Util.SafeDivision(NetSales - CostTotal, NetSales);
            }
        }
        public decimal NetSales => Sales + PreparationFee + Shipping - GiftCardSold;

        /// <summary>
        /// Item sales exclude gift cards sold and count the amount paid with points, e.g. 100 - 20
        /// + 10 = 90.
        /// </summary>
        public decimal SalesItems => Sales - GiftCardSold + AmountPayWithPoints;

        public decimal AverageSales
        {
            get
            {
                if (NbSales == 0)
                    return decimal.Zero;
                return Sales / NbSales;
            }
        }
        public decimal AverageItems
        {
            get
            {
                if (NbSales == 0)
                    return decimal.Zero;
                // Rounded to one decimal: 7 items over 3 sales gives 2.333, returned as 2.3.
                return Math.Round((decimal)NbItems / NbSales, 1);
            }
        }
        [DataMember(Order = 32)]
        public Dictionary<string, List<float>> SalesPerEmployes;
        [DataMember(Order = 33)]
        public Dictionary<string, List<int>> NbItemsPerEmployes;
        [DataMember(Order = 34)]
        public Dictionary<int, decimal> TransferToOtherStore;
        [DataMember(Order = 36)]
        public Dictionary<int, decimal> Payments;
        [DataMember(Order = 39)]
        public Dictionary<int, int> PaymentsCount;
        /// <summary>
        /// Forces the lazy category build first. The result is zero when there was no per-product
        /// data to build from, or when the category has no entry.
        /// </summary>
        public decimal GetSalesByCategory(int idCategory)
        {
            ComputeSalesAndCostPerCategory();
            decimal qty = decimal.Zero;
            SalesPerCategory?.TryGetValue(idCategory, out qty);
            return qty;
        }
        public decimal GetCostByCategory(int idCategory)
        {
            ComputeSalesAndCostPerCategory();
            decimal cost = decimal.Zero;
            CostPerCategory?.TryGetValue(idCategory, out cost);
            return cost;
        }
        /// <summary>
        /// Runs its body at most once per report. A non-null SalesPerCategory marks the tables as
        /// built, and a report without SalesPerProduct leaves all three category tables null so a
        /// later call can still build them.
        /// </summary>
        internal void ComputeSalesAndCostPerCategory()
        {
            // Concurrent callers wait here, and the second one finds SalesPerCategory set and
            // returns.
            lock (this)
            {
                if (SalesPerCategory != null)
                    return;

                if (SalesPerProduct == null)
                    return;

                SalesPerCategory = new Dictionary<int, decimal>();
                CostPerCategory = new Dictionary<int, decimal>();
                QtyPerCategory = new Dictionary<int, decimal>();

                if (SalesPerProduct == null)
                    SalesPerProduct = new Dictionary<int, decimal>();

                if (QtySoldPerProduct == null)
                    QtySoldPerProduct = new Dictionary<int, decimal>();

                // Walks every product that has sales, a sold quantity or both. A product present
                // in only one table takes zero for the other value from TryGetValue.
                foreach (int idProduct in new HashSet<int>(SalesPerProduct.Keys).Union(QtySoldPerProduct.Keys))
                {
                    Pos.Shared.Product p = Pos.Shared.Product.Cache(idProduct);

                    decimal qty;
                    QtySoldPerProduct.TryGetValue(idProduct, out qty);
                    decimal sales;
                    SalesPerProduct.TryGetValue(idProduct, out sales);

                    if (p != null)
                    {
                        // Products with this specific Code and gift cards are left out of every
                        // category total.
                        if (p.Code == "DepotSecurite")
                            continue;

                        if (p.IsGiftCard)
                            continue;

                        // Products with no principal category, or whose default category id is 1,
                        // also count their sales and quantity in bucket 0. They still fall through
                        // to the category and brand loops below.
                        if (!p.IdCategoriesPrincipalComplete.Any() || p.IdCategoryDefault == 1)
                        {
                            Pos.Shared.Util.AddToDictionary(SalesPerCategory, 0, sales);
                            Pos.Shared.Util.AddToDictionary(QtyPerCategory, 0, qty);
                        }

                        // Cost is looked up by product id and stays zero when CostPerProduct is
                        // null or lacks the product.
                        decimal cost = decimal.Zero;
                        if (CostPerProduct != null)
                            CostPerProduct.TryGetValue(p.Id, out cost);

                        // A product counts in full in each of its principal categories and again
                        // under its brand, so category totals can overlap. Sales of 50 with
                        // categories 3 and 7 and brand 12 add 50 to each of 3, 7 and 12.
                        foreach (int idCat in p.IdCategoriesPrincipalComplete)
                        {
                            Pos.Shared.Util.AddToDictionary(SalesPerCategory, idCat, sales);
                            Pos.Shared.Util.AddToDictionary(QtyPerCategory, idCat, qty);
                            Pos.Shared.Util.AddToDictionary(CostPerCategory, idCat, cost);
                        }

                        if (p.IdCategoryBrand != 0)
                        {
                            Pos.Shared.Util.AddToDictionary(SalesPerCategory, p.IdCategoryBrand, sales);
                            Pos.Shared.Util.AddToDictionary(CostPerCategory, p.IdCategoryBrand, cost);
                            Pos.Shared.Util.AddToDictionary(QtyPerCategory, p.IdCategoryBrand, qty);
                        }
                    }
                    else
                    {
                        // Ids missing from the product cache go to bucket 0 for sales and quantity
                        // only, with no cost.
                        Pos.Shared.Util.AddToDictionary(SalesPerCategory, 0, sales);
                        Pos.Shared.Util.AddToDictionary(QtyPerCategory, 0, qty);
                    }
                }
            }
        }
        public decimal GetQtyByCategory(int idCategory)
        {
            ComputeSalesAndCostPerCategory();
            decimal qty = decimal.Zero;
            QtyPerCategory?.TryGetValue(idCategory, out qty);
            return qty;
        }
        [DataContract]
        public struct Taxes
        {
            [DataMember(Order = 1)]
            public decimal Tax1;
            [DataMember(Order = 2)]
            public decimal Tax2;
            [DataMember(Order = 3)]
            public decimal SubTotal;
            public Taxes(decimal t1, decimal t2, decimal subtotal)
            {
                Tax1 = t1;
                Tax2 = t2;
                SubTotal = subtotal;
            }

            /// <summary>
            /// Field-wise sum, e.g. (1, 2, 10) + (0.5, 1, 5) gives (1.5, 3, 15).
            /// </summary>
            public static Taxes operator +(Taxes t1, Taxes t2)
            {
                Taxes t = new Taxes();
                t.Tax1 = t1.Tax1 + t2.Tax1;
                t.Tax2 = t1.Tax2 + t2.Tax2;
                t.SubTotal = t1.SubTotal + t2.SubTotal;
                return t;
            }
        }
        /// <summary>
        /// Merges only the inventory side of another report: stock totals, stock in transfer and
        /// stock per category, summed by category id.
        /// </summary>
        public void AddInventory(ReportForOneStore rToAdd)
        {
            TotalInventory += rToAdd.TotalInventory;
            InventoryInTransfer += rToAdd.InventoryInTransfer;
            if (rToAdd.InventoryPerCategory != null)
            {
                if (InventoryPerCategory == null)
                    InventoryPerCategory = new Dictionary<int, decimal>();
                Pos.Shared.Util.AddDictionnary(InventoryPerCategory, rToAdd.InventoryPerCategory);
            }
        }

        /// <summary>
        /// Accumulates another report into this one. IdStore, Cashiers and the inventory fields are
        /// not touched. The adjustment list receives the other report's adjustment objects
        /// themselves, not copies.
        /// </summary>
        public void Add(ReportForOneStore rToAdd)
        {
            TotalDiscount += rToAdd.TotalDiscount;
            NbSales += rToAdd.NbSales;
            Sales += rToAdd.Sales;
            Tax1 += rToAdd.Tax1;
            Tax2 += rToAdd.Tax2;

            if (rToAdd.TaxesPerCustomer != null)
            {
                if (TaxesPerCustomer == null)
                    TaxesPerCustomer = new Dictionary<char, Taxes>();
                Pos.Shared.UtilWeb.AddDictionnary(TaxesPerCustomer, rToAdd.TaxesPerCustomer);
            }

            if (rToAdd.TaxesPerProduct != null)
            {
                if (TaxesPerProduct == null)
                    TaxesPerProduct = new Dictionary<char, Taxes>();
                Pos.Shared.UtilWeb.AddDictionnary(TaxesPerProduct, rToAdd.TaxesPerProduct);
            }

            AmountPayWithPoints += rToAdd.AmountPayWithPoints;
            PreparationFee += rToAdd.PreparationFee;
            Shipping += rToAdd.Shipping;
            NbItems += rToAdd.NbItems;
            GiftCardSold += rToAdd.GiftCardSold;
            GiftCardUsed += rToAdd.GiftCardUsed;
            SecurityDepositSold += rToAdd.SecurityDepositSold;
            SecurityDepositUsed += rToAdd.SecurityDepositUsed;
            TotalRefund += rToAdd.TotalRefund;

            AdjustementsNotNull.AddRange(rToAdd.AdjustementsNotNull);
            CostMaterial += rToAdd.CostMaterial;
            CostShipping += rToAdd.CostShipping;
            CostCustoms += rToAdd.CostCustoms;
            CostBuild += rToAdd.CostBuild;
            CostLabor += rToAdd.CostLabor;
            TotalSupplierOrder += rToAdd.TotalSupplierOrder;

            // Both reports build their category tables from their own per-product data before
            // the per-product tables are merged.
            ComputeSalesAndCostPerCategory();
            rToAdd.ComputeSalesAndCostPerCategory();

            // Per-product tables are merged only after both category builds above, so this
            // report's cached category totals are never rebuilt from the combined products.
            if (rToAdd.SalesPerProduct != null)
            {
                if (SalesPerProduct == null)
                    SalesPerProduct = new Dictionary<int, decimal>();
                Pos.Shared.Util.AddDictionnary(SalesPerProduct, rToAdd.SalesPerProduct);
            }

            if (rToAdd.CostPerProduct != null)
            {
                if (CostPerProduct == null)
                    CostPerProduct = new Dictionary<int, decimal>();
                Pos.Shared.Util.AddDictionnary(CostPerProduct, rToAdd.CostPerProduct);
            }

            // Derived category tables were built above for both reports, so merging them keeps
            // totals complete. Once this report holds a non-null SalesPerCategory, the lazy build
            // is skipped, so totals come from what was built and merged.
            if (rToAdd.SalesPerCategory != null)
            {
                if (SalesPerCategory == null)
                    SalesPerCategory = new Dictionary<int, decimal>();
                Pos.Shared.Util.AddDictionnary(SalesPerCategory, rToAdd.SalesPerCategory);
            }

            if (rToAdd.QtyPerCategory != null)
            {
                if (QtyPerCategory == null)
                    QtyPerCategory = new Dictionary<int, decimal>();
                Pos.Shared.Util.AddDictionnary(QtyPerCategory, rToAdd.QtyPerCategory);
            }

            if (rToAdd.CostPerCategory != null)
            {
                if (CostPerCategory == null)
                    CostPerCategory = new Dictionary<int, decimal>();
                Pos.Shared.Util.AddDictionnary(CostPerCategory, rToAdd.CostPerCategory);
            }

            if (rToAdd.QtySoldPerProduct != null)
            {
                if (QtySoldPerProduct == null)
                    QtySoldPerProduct = new Dictionary<int, decimal>();
                Pos.Shared.Util.AddDictionnary(QtySoldPerProduct, rToAdd.QtySoldPerProduct);
            }

            if (rToAdd.SalesPerEmployes != null)
            {
                if (SalesPerEmployes == null)
                    SalesPerEmployes = new Dictionary<string, List<float>>();
                Pos.Shared.UtilWeb.AddDictionnary(SalesPerEmployes, rToAdd.SalesPerEmployes);
            }

            if (rToAdd.NbItemsPerEmployes != null)
            {
                if (NbItemsPerEmployes == null)
                    NbItemsPerEmployes = new Dictionary<string, List<int>>();
                Pos.Shared.UtilWeb.AddDictionnary(NbItemsPerEmployes, rToAdd.NbItemsPerEmployes);
            }

            if (rToAdd.TransferToOtherStore != null)
            {
                if (TransferToOtherStore == null)
                    TransferToOtherStore = new Dictionary<int, decimal>();
                Pos.Shared.Util.AddDictionnary(TransferToOtherStore, rToAdd.TransferToOtherStore);
            }

            // PaymentsCount is merged only inside this block, so counts follow whenever the other
            // report has payment amounts.
            if (rToAdd.Payments != null)
            {
                if (Payments == null)
                    Payments = new Dictionary<int, decimal>();
                Pos.Shared.Util.AddDictionnary(Payments, rToAdd.Payments);

                if (PaymentsCount == null)
                    PaymentsCount = new Dictionary<int, int>();
                Pos.Shared.UtilWeb.AddDictionnary(PaymentsCount, rToAdd.PaymentsCount);
            }
        }
        /// <summary>
        /// Store name from the database followed by Sales in currency format for the current
        /// culture.
        /// </summary>
        public override string ToString()
        {
            return $"{Db.Stores.GetStoreName(IdStore)} {Sales:c}";
        }
        /// <summary>
        /// Margin ratio of one category: sales 80 and cost 60 give 0.25. The result is zero when
        /// either value is zero, which includes bucket 0 because it never holds cost.
        /// </summary>
        public decimal GetProfit(int idCat)
        {
            decimal cost = GetCostByCategory(idCat);
            if (cost == decimal.Zero)
                return decimal.Zero;

            decimal sales = GetSalesByCategory(idCat);
            if (sales == decimal.Zero)
                return decimal.Zero;

            return Pos.Shared.Util.SafeDivision(sales - cost, sales);
        }

        /// <summary>
        /// Categories whose sales fall below one thousandth of the report's Sales return zero. With
        /// Sales 100000, category sales of 90 give 90000 &lt; 100000, so zero. Otherwise it returns
        /// stock over sales: 300 in stock and 150 sold give 2.
        /// </summary>
        public decimal GetInventoryRatio(int idCat)
        {
            decimal sales = GetSalesByCategory(idCat);
            if (sales * 1000 < Sales)
                return decimal.Zero;

            return Pos.Shared.Util.SafeDivision(GetInventory(idCat), sales);
        }

        /// <summary>
        /// Amount paid with one payment type id. The result is zero when there is no payment table
        /// or no entry for that type.
        /// </summary>
        public decimal GetPayment(int paymentType)
        {
            if (Payments == null)
                return decimal.Zero;

            decimal qty;
            Payments.TryGetValue(paymentType, out qty);
            return qty;
        }
        public int GetPaymentCount(int paymentType)
        {
            if (PaymentsCount == null)
                return 0;

            int qty;
            PaymentsCount.TryGetValue(paymentType, out qty);
            return qty;
        }
        /// <summary>
        /// Sum of the amounts of every payment type, or zero when no payments were recorded.
        /// </summary>
        public decimal GetPaymentTotal()
        {
            if (Payments == null)
                return 0;

            return Payments.Values.Sum();
        }
    }
}
