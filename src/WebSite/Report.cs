/*
 * Builds sales, cost, tax, payment and inventory reports for a date range and a scope, split per
 * store. Daily reports without a group are cached in the Reports table as protobuf blobs. Get
 * sends daily ungrouped requests to Load, which reuses a stored report or computes and saves one;
 * every other request is computed fresh. Multi-day ungrouped reports are summed from each day's
 * report, while daily and group reports scan transactions directly. ComparaisonData builds a
 * second report of medians over earlier periods to set against this one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Runtime.Serialization;
using System.Web;
using System.Xml.Serialization;
using Pos.Shared;
using System.Collections.Concurrent;
using ProtoBuf;

namespace WebSite
{
    /// <summary>
    /// The DataMember Order values act as the protobuf field numbers used by Serialized and
    /// Deserialize, so changing or reusing one breaks reading reports already stored in the
    /// database.
    /// </summary>
    [DataContract]
    public class Report
    {
        // Increment this number each time the report should be recompute as it will save time for certain reports to be invalidated.
        const int ReportComputeVersion = 26;

        /// <summary>
        /// Row id in the Reports table; 0 means the report has no row yet, and Save inserts one
        /// before writing the data.
        /// </summary>
        [DataMember(Order = 1)]
        public int Id;

        /// <summary>
        /// Start of the period at midnight; together with DateEnd it bounds an inclusive range of
        /// whole days.
        /// </summary>
        [DataMember(Order = 2)]
        public DateTime DateStart;
        /// <summary>
        /// Last day of the period, not the day after it; transaction lookups add one day to cover
        /// it fully.
        /// </summary>
        [DataMember(Order = 3)]
        public DateTime DateEnd;

        /// <summary>
        /// Keyed by store id. Id 0 never gets an entry, because GetReportForStore(0) returns a
        /// freshly built aggregate instead.
        /// </summary>
        [DataMember(Order = 5)]
        public Dictionary<int, ReportForOneStore> ReportPerStore;
        /// <summary>
        /// Keeps data stored under field 6 readable by routing it into GiftCards; reading through
        /// this property drops the fractional part.
        /// </summary>
        [Obsolete("Use GiftCards because of decimal support"), DataMember(Order = 6)]
        public int GiftCardValue { get => (int)GiftCards; set => GiftCards = value; }
        [DataMember(Order = 10)]
        public decimal GiftCards;
        [DataMember(Order = 11)]
        public decimal SecurityDeposit;
        /// <summary>
        /// Value of redeemable customer points, filled by ComputeCurrentInventory only when points
        /// are enabled.
        /// </summary>
        [DataMember(Order = 7)]
        public int PointsValue;
        [DataMember(Order = 8)]
        public ReportType Type { get; set; }

        [DataMember(Order = 9)]
        public List<int> IdProductsDeleted { get; set; }
        /// <summary>
        /// Version of the computation that produced the stored data; Invalidate sets it to 0 to
        /// force a rebuild on the next Load.
        /// </summary>
        [DataMember(Order = 12)]
        public int ComputedVersion { get; set; }
        [DataMember(Order = 13)]
        public ReportScope Scope { set; get; }
        [DataMember(Order = 14)]
        public decimal CreditNotes {get; set; }

        /// <summary>
        /// Set at the end of a direct transaction scan. Load treats a report calculated before the
        /// day after its date as incomplete and recomputes it.
        /// </summary>
        [DataMember(Order = 15)]
        public DateTime DateCalculated { get; set; }
        /// <summary>
        /// Not a DataMember, so it is never persisted. A nonzero value limits the scan to sales to
        /// customers of that group and bypasses the daily cache.
        /// </summary>
        private int IdGroup { set; get; }

        /// <summary>
        /// French label for the report type, falling back to the enum name for any other value.
        /// </summary>
        public string TypeStr
        {
            get
            {
                switch (Type)
                {
                    case ReportType.Daily: return "Quotidien";
                    case ReportType.Weekly: return "Hebdomadaire";
                    case ReportType.Monthly: return "Mensuel";
                    case ReportType.Yearly: return "Annuel";
                    case ReportType.Custom: return "Configurable";
                }
                return Type.ToString();
            }
        }

        /// <summary>
        /// Whole days between start and end, so a daily report gives 0 and a weekly one (start to
        /// start+6) gives 6.
        /// </summary>
        public int NbDays
        {
            get { return DateEnd.Subtract(DateStart).Days; }
        }

        /// <summary>
        /// Moves a date back to the start of its period and keeps its time of day. For example, a
        /// monthly date of the 17th becomes the 17th minus 16 days, the 1st. Daily and Custom dates
        /// return unchanged.
        /// </summary>
        public static DateTime CalculateReportStartDate(DateTime date, ReportType type)
        {
            switch (type)
            {
                case ReportType.Daily: return date;

                case ReportType.Weekly:
                    // Steps back at most six days, one at a time, until the weekday matches the
                    // configured first day of the week.
                    DayOfWeek startOfWeek = (DayOfWeek)Settings.Current.ReportStartOfWeek;
                    while (date.DayOfWeek != startOfWeek)
                        date = date.AddDays(-1);
                    break;

                case ReportType.Monthly:
                    if (date.Day != 1)
                        date = date.AddDays(-date.Day + 1);
                    break;

                case ReportType.Yearly:

                    if (date.DayOfYear != 1)
                        date = date.AddDays(-date.DayOfYear + 1);
                    break;
            }

            return date;
        }

        /// <summary>
        /// Only ungrouped daily requests can come from the database cache; every other combination
        /// is computed on each call.
        /// </summary>
        public static Report Get(DateTime date, ReportType type, ReportScope scope, int idGroup = 0)
        {
            if (idGroup != 0 || type != ReportType.Daily)
                return ComputeReport(date, type, scope, idGroup);

            return Load(date, scope);
        }

        /// <summary>
        /// Returns the stored daily report for the date and scope, rebuilding it when it is stale.
        /// Otherwise it computes a new one and persists it only if the day is already over.
        /// </summary>
        public static Report Load(DateTime date, ReportScope scope)
        {
            var report = LoadFromDatabase(date, scope);
            if (report != null)
            {
                // Rebuilds when the stored data comes from an older computation version or was
                // calculated before the day ended. For example, a report for the 10th calculated
                // at 15:00 on the 10th is earlier than the 11th at midnight, so it is recomputed.
                if (report.ComputedVersion < ReportComputeVersion || report.DateCalculated < date.AddDays(1))
                {
                    // Recomputing in place keeps the stored inventory snapshot, since
                    // RecomputeTransactions does not reset inventory fields.
                    report.RecomputeTransactions();
                    report.Save();
                }
            }
            else
            {
                report = ComputeReport(date, ReportType.Daily, scope, 0);
                // The type is always Daily here, so in practice today's and future reports are not
                // saved, because their transactions can still change.
                if (report.Type == ReportType.Daily && date < DateTime.Today)
                {
                    report.Save();
                }
            }

            return report;
        }

        public static Report LoadFromDatabase(DateTime date, ReportScope scope)
        {
            using (var conn = Sql.GetConnection())
            {
                // Reads with nolock and takes at most one row per date and scope; returns null
                // when no row exists.
                var cmd = new SqlCommand("select top 1 data from Reports (nolock) where date = @pDate and scope = @pScope", conn);
                cmd.Parameters.Add("@pDate", SqlDbType.Date).Value = date;
                cmd.Parameters.Add("@pScope", SqlDbType.Int).Value = (int)scope;

                using (var reader = cmd.ExecuteReader())
                    if (reader.Read())
                        return Deserialize(reader[0] as byte[]);
            }

            return null;
        }

        /// <summary>
        /// Rebuilds every transaction-derived figure for the period. Ungrouped multi-day reports
        /// sum daily reports, while daily and group reports scan transactions. Inventory, gift
        /// card, deposit, point and credit note snapshots already on the report are not cleared
        /// here.
        /// </summary>
        public void RecomputeTransactions()
        {
            if (ReportPerStore == null)
                ReportPerStore = new Dictionary<int, ReportForOneStore>();

            // Resets only the transaction-derived fields of existing store entries.
            // TotalInventory, InventoryInTransfer and InventoryPerCategory keep their values.
            foreach (var rps in ReportPerStore.Values)
            {
                rps.Sales = 0;
                rps.Tax1 = rps.Tax2 = 0;
                rps.TaxesPerCustomer = null;
                rps.TaxesPerProduct = null;
                rps.TotalDiscount = 0;
                rps.NbSales = 0;
                rps.NbItems = 0;
                rps.SalesPerProduct = null;
                rps.CostPerProduct = null;
                rps.QtySoldPerProduct = null;
                rps.CostMaterial = 0;
                rps.CostShipping = 0;
                rps.CostCustoms = 0;
                rps.CostBuild = 0;
                rps.CostLabor = 0;
                rps.Adjustements = null;
                rps.GiftCardSold = 0;
                rps.GiftCardUsed = 0;
                rps.PreparationFee = 0;
                rps.Shipping = 0;
                rps.Cashiers = null;
                rps.SecurityDepositSold = 0;
                rps.SecurityDepositUsed = 0;
                rps.SalesPerEmployes = null;
                rps.NbItemsPerEmployes = null;
                rps.TransferToOtherStore = null;
                rps.TotalRefund = 0;
                rps.Payments = null;
                rps.PaymentsCount = null;
                rps.TotalSupplierOrder = 0;
                rps.AmountPayWithPoints = 0;
            }

            ComputedVersion = ReportComputeVersion;

            // Ungrouped weekly, monthly, yearly and custom reports are sums of daily reports. Each
            // Load in the loop may itself compute and save a missing or stale day.
            if (Type != ReportType.Daily && IdGroup == 0)
            {
                var dt = DateStart;
                do
                {
                    Report reportForOneDay = Load(dt, Scope);

                    if (reportForOneDay.ReportPerStore != null)
                        foreach (var rpsOfOneDay in reportForOneDay.ReportPerStore)
                        {
                            var rps = GetReportForStore(rpsOfOneDay.Key);
                            rps.Add(rpsOfOneDay.Value);
                        }

                    dt = dt.AddDays(1);
                }
                while (!(dt > DateTime.Today) && dt <= DateEnd);

                // A closed period has no live inventory snapshot, so it borrows the one stored for
                // its end date.
                if (!IsLive)
                    ComputeTotalInventoryForPeriodOfTime();
            }
            else
            {
                // The upper bound is the day after DateEnd, because DateEnd holds the last day at
                // midnight.
                var transactions = Pos.Shared.Transaction.FindByDate(DateStart, DateEnd.AddDays(1), Pos.Shared.TransactionType.Sales | Pos.Shared.TransactionType.Transfer | Pos.Shared.TransactionType.Adjustement | TransactionType.SupplierOrder);

                foreach (var t in transactions)
                {
                    // Group reports keep only sales that have a customer belonging to the group;
                    // transfers, adjustments and supplier orders are skipped.
                    if (IdGroup != 0)
                    {
                        if (t.IdCustomer == 0 || t.Type != TransactionType.Sales)
                            continue;
                        var c = t.Customer;
                        if (c == null || !c.IsPartOfGroup(IdGroup))
                            continue;
                    }

                    // Scope filter on IsWeb: All keeps everything, InStoreOnly keeps non-web
                    // transactions and WebOnly keeps web ones.
                    if (Scope == ReportScope.All || (Scope == ReportScope.InStoreOnly && !t.IsWeb) || (Scope == ReportScope.WebOnly && t.IsWeb))
                    {
                        t.LoadLines();
                        var rps = GetReportForStore(t.IdStore);

                        // The per-store dictionaries may be null after RecomputeTransactions
                        // resets them or on a new entry, so they are created before any
                        // accumulation.
                        if (rps.SalesPerProduct == null)
                            rps.SalesPerProduct = new Dictionary<int, decimal>();

                        if (rps.CostPerProduct == null)
                            rps.CostPerProduct = new Dictionary<int, decimal>();

                        if (rps.QtySoldPerProduct == null)
                            rps.QtySoldPerProduct = new Dictionary<int, decimal>();

                        if (rps.SalesPerEmployes == null)
                            rps.SalesPerEmployes = new Dictionary<string, List<float>>();

                        if (rps.NbItemsPerEmployes == null)
                            rps.NbItemsPerEmployes = new Dictionary<string, List<int>>();

                        if (rps.TransferToOtherStore == null)
                            rps.TransferToOtherStore = new Dictionary<int, decimal>();

                        switch (t.Type)
                        {
                            case TransactionType.Sales:
                                if (!t.IsSecurityDepositOnly)
                                    rps.NbSales++;

                                // Net sales exclude taxes, preparation fee, shipping and security
                                // deposits sold. For example, a total of 115 with taxes of 15 and
                                // no fees adds 100.
                                rps.Sales += t.Total - t.Tax1 - t.Tax2 - t.PreparationFee - t.ShippingCost - t.Ext.SecurityDepositSold;
                                rps.Tax1 += t.Tax1;
                                rps.Tax2 += t.Tax2;

                                if (rps.TaxesPerCustomer == null)
                                    rps.TaxesPerCustomer = new Dictionary<char, ReportForOneStore.Taxes>();

                                ReportForOneStore.Taxes tc;
                                rps.TaxesPerCustomer.TryGetValue(t.TaxCode, out tc);
                                // Taxes per transaction tax code. Each entry is replaced by a new
                                // Taxes value holding the running sums of both taxes and the
                                // subtotal.
                                rps.TaxesPerCustomer[t.TaxCode] = new ReportForOneStore.Taxes(tc.Tax1 + t.Tax1, tc.Tax2 + t.Tax2, tc.SubTotal + t.SubTotal);

                                rps.TotalDiscount += t.GlobalDiscount;

                                rps.AmountPayWithPoints += t.AmountPayWithPoints;

                                rps.PreparationFee += t.PreparationFee;
                                rps.Shipping += t.ShippingCost;

                                // These accumulate the taxes and subtotal of lines whose code is
                                // not 'S', so that the 'S' bucket can take the remainder after the
                                // loop.
                                decimal stax1 = 0, stax2 = 0, ssubTotal = 0, qtyTangible = 0;

                                if (rps.TaxesPerProduct == null)
                                    rps.TaxesPerProduct = new Dictionary<char, ReportForOneStore.Taxes>();

                                foreach (var l in t.Lines)
                                {
                                    decimal subTotal = l.SubTotal;

                                    // Line discounts add to the transaction's global discount
                                    // already counted above.
                                    rps.TotalDiscount += l.Discount;

                                    Util.AddToDictionary(rps.SalesPerProduct, l.IdProduct, subTotal);
                                    Util.AddToDictionary(rps.QtySoldPerProduct, l.IdProduct, l.Qty);

                                    // Gift certificate and security deposit lines count only as
                                    // amounts sold and get no cost breakdown.
                                    if (l.ProductCode == "CertificatCadeau")
                                        rps.GiftCardSold += subTotal;
                                    else
                                    if (l.ProductCode == "DepotSecurite")
                                        rps.SecurityDepositSold += subTotal;
                                    else
                                    {
                                        // A product missing from the cache contributes no cost, no
                                        // tangible quantity and no refund amount.
                                        var p = Product.Cache(l.IdProduct);

                                        if (p != null)
                                        {
                                            var cost = l.GetCostTotal(p);
                                            Util.AddToDictionary(rps.CostPerProduct, p.Id, cost);

                                            rps.CostMaterial += l.Qty * p.CostMaterial;
                                            rps.CostShipping += l.Qty * p.CostTransport;
                                            rps.CostCustoms += l.Qty * p.CostCustoms;
                                            rps.CostBuild += l.Qty * p.CostBuild;
                                            rps.CostLabor += l.Qty * p.CostLabor;

                                            if (p.IsTangible)
                                                qtyTangible += l.Qty;

                                            // A negative quantity marks a returned line; its
                                            // negative subtotal is added as a positive refund
                                            // amount.
                                            if (l.Qty < 0)
                                                rps.TotalRefund += -l.SubTotal;
                                        }
                                    }

                                    // Lines coded 'S' are skipped here, because the 'S' bucket is
                                    // derived from the transaction totals after the loop.
                                    if (l.TaxCode != 'S')
                                    {
                                        ReportForOneStore.Taxes tax;
                                        rps.TaxesPerProduct.TryGetValue(l.TaxCode, out tax);
                                        rps.TaxesPerProduct[l.TaxCode] = new ReportForOneStore.Taxes(tax.Tax1 + l.Tax1, tax.Tax2 + l.Tax2, tax.SubTotal + l.SubTotal);
                                        stax1 += l.Tax1;
                                        stax2 += l.Tax2;
                                        ssubTotal += l.SubTotal;
                                    }
                                }

                                rps.SecurityDepositUsed += t.Ext.SecurityDepositUsed;

                                ReportForOneStore.Taxes tt;
                                rps.TaxesPerProduct.TryGetValue('S', out tt);
                                // 'S' receives the transaction totals minus every other code's
                                // share, so all buckets together match the transaction. For
                                // example, a Tax1 of 10 with 7 on code 'A' lines puts 3 on 'S'.
                                rps.TaxesPerProduct['S'] = new ReportForOneStore.Taxes(tt.Tax1 + t.Tax1 - stax1, tt.Tax2 + t.Tax2 - stax2, tt.SubTotal + t.SubTotal - ssubTotal);

                                // Tangible quantity is rounded up once per transaction, so 2.5
                                // units count as 3 items.
                                rps.NbItems += (int)Math.Ceiling(qtyTangible);

                                var payments = t.Payment;
                                if (payments?.GiftCards != null)
                                    rps.GiftCardUsed += payments.GiftCards.Sum(p => p.Amount);

                                // Lines with no employee of their own are credited to the
                                // transaction's serving employee, or to a translated "not defined"
                                // label.
                                string firstEmployee = t.ServedByEmployeeBy ?? Translation.GetText("NotDefined");
                                var salesPerEmployee = new Dictionary<string, decimal>();
                                var nbItemsPerEmployee = new Dictionary<string, int>();

                                // Deposit and gift certificate lines are left out of the
                                // per-employee sales and item counts.
                                var lines = t.Lines.Where(l => l.ProductCode != "DepotSecurite" && l.ProductCode != "CertificatCadeau").ToList();
                                foreach (var l in lines)
                                {
                                    string employee = l.Employee ?? firstEmployee;

                                    Util.AddToDictionary(salesPerEmployee, employee, l.SubTotal);
                                    Util.AddToDictionary(nbItemsPerEmployee, employee, t.GetNbItems(l));
                                }

                                // Each employee gets one list entry per transaction rather than a
                                // running sum; the amount is converted to float when stored.
                                foreach (var sp in salesPerEmployee)
                                {
                                    List<float> sales;
                                    if (!rps.SalesPerEmployes.TryGetValue(sp.Key, out sales))
                                        sales = rps.SalesPerEmployes[sp.Key] = new List<float>();

                                    sales.Add((float)sp.Value);
                                }

                                foreach (var ip in nbItemsPerEmployee)
                                {
                                    List<int> list;
                                    if (!rps.NbItemsPerEmployes.TryGetValue(ip.Key, out list))
                                        list = rps.NbItemsPerEmployes[ip.Key] = new List<int>();

                                    list.Add(ip.Value);
                                }

                                // This break leaves the switch, so a sale with no payment skips
                                // only the payment totals.
                                if (t.Payment == null)
                                    break;

                                if (rps.Payments == null)
                                    rps.Payments = new Dictionary<int, decimal>();

                                if (rps.PaymentsCount == null)
                                    rps.PaymentsCount = new Dictionary<int, int>();

                                foreach (var ap in t.Payment.Amounts)
                                {
                                    var pm = (int)ap.Key;

                                    // Online and PayPal online amounts are merged under Bank and
                                    // are not counted in PaymentsCount. For example, a sale paid
                                    // half online and half by Bank adds both amounts to Bank but
                                    // increases Bank's count by one.
                                    if (pm == (int)PaymentMethod.Online || pm == (int)PaymentMethod.PaypalOnline)
                                    {
                                        pm = (int)PaymentMethod.Bank;
                                    }
                                    else
                                    {
                                        Util.AddToDictionary(rps.PaymentsCount, pm, 1);
                                    }

                                    Util.AddToDictionary(rps.Payments, pm, ap.Value);
                                }

                                break;

                            case TransactionType.Adjustement:
                                // Each adjustment line becomes its own InventoryAdjustement entry
                                // for the transaction's store, with the transaction's employee and
                                // reason.
                                foreach (var l in t.Lines)
                                {
                                    var adj = new InventoryAdjustement();
                                    adj.Employee = t.Employee;
                                    adj.IdProduct = l.IdProduct;
                                    adj.Qty = l.Qty;
                                    adj.IdStore = t.IdStore;
                                    adj.Category = t.AdjustmentReason;
                                    rps.AdjustementsNotNull.Add(adj);
                                }
                                break;

                            case TransactionType.Transfer:
                                // Transfers are valued at each product's total cost times
                                // quantity, with 0 for uncached products. The value is charged to
                                // the sending store and keyed by the receiving store.
                                var transferCost = t.Lines.Sum(l => (Product.Cache(l.IdProduct)?.CostTotal ?? 0) * l.Qty);
                                Util.AddToDictionary(rps.TransferToOtherStore, t.IdStoreTransferTo, transferCost);
                                break;
                            case TransactionType.SupplierOrder:
                                rps.TotalSupplierOrder += t.CostTotal;
                                break;
                            default:
                                break;
                        }
                    }
                }

                // Only cashier counts dated DateStart are attached, even when a group report spans
                // several days.
                foreach (var cc in CashierCounts.FindByDate(DateStart))
                {
                    var rps = GetReportForStore(cc.IdStore);
                    if (rps.Cashiers == null)
                        rps.Cashiers = new List<CashierCounts>();

                    rps.Cashiers.Add(cc);
                }
                // Set only in this branch, which is the branch that produces stored daily reports.
                DateCalculated = DateTime.Now;
            }
        }


        /// <summary>
        /// Copies the inventory snapshot of the daily report at DateEnd onto this report. If no
        /// store there has inventory, it tries the next days, up to DateEnd plus 5, and uses the
        /// last report it loaded. Only stores already present in ReportPerStore receive values.
        /// </summary>
        public void ComputeTotalInventoryForPeriodOfTime()
        {
            Report reportForLastDateOnly = Get(DateEnd, ReportType.Daily, Scope, 0);

            int i = 0;
            while (reportForLastDateOnly.ReportPerStore == null || reportForLastDateOnly.ReportPerStore.Values.All(r => r.TotalInventory == 0))
            {
                reportForLastDateOnly = Get(DateEnd.AddDays(++i), ReportType.Daily, Scope, 0);
                if (i >= 5) break;
            }

            foreach (var r in ReportPerStore.Values)
            {
                // GetReportForStore adds an empty entry to the borrowed report when that store is
                // missing, so the copied values are then zero.
                var inventoryReport = reportForLastDateOnly.GetReportForStore(r.IdStore);
                r.TotalInventory = inventoryReport.TotalInventory;
                r.InventoryInTransfer = inventoryReport.InventoryInTransfer;
                r.InventoryPerCategory = inventoryReport.InventoryPerCategory;
            }

            GiftCards = reportForLastDateOnly.GiftCards;
            SecurityDeposit = reportForLastDateOnly.SecurityDeposit;
            PointsValue = reportForLastDateOnly.PointsValue;
            CreditNotes = reportForLastDateOnly.CreditNotes;
        }

        public bool IsLive
        {
            get
            {
                // True when today falls within the inclusive period; only such reports can take a
                // current inventory snapshot.
                return DateStart <= DateTime.Today && DateEnd >= DateTime.Today;
            }
        }

        /// <summary>
        /// Dates are cut to midnight. Current inventory is taken only for live reports with scope
        /// All, so web-only, in-store-only and past reports computed here start with no inventory
        /// snapshot.
        /// </summary>
        public static Report ComputeReport(DateTime dateFrom, DateTime dateTo, ReportType type, ReportScope scope, int idGroup = 0)
        {
            var r = new Report();
            r.ReportPerStore = new Dictionary<int, ReportForOneStore>();
            r.DateStart = dateFrom.Date;
            r.IdGroup = idGroup;
            r.Type = type;
            r.Scope = scope;
            r.DateEnd = dateTo.Date;

            if (r.IsLive && scope == ReportScope.All)
                r.ComputeCurrentInventory();

            r.RecomputeTransactions();

            return r;
        }

        /// <summary>
        /// The end date comes from GetDateEnd, so date is expected to already be the start of the
        /// period.
        /// </summary>
        private static Report ComputeReport(DateTime date, ReportType type, ReportScope scope, int idGroup = 0)
        {
            return ComputeReport(date, GetDateEnd(date, type), type, scope, idGroup);
        }

        /// <summary>
        /// Not a DataMember, so it is not serialized; it supplies the active store list.
        /// </summary>
        private Oblelor.IDatabase Db = Oblelor.GlobalDb.DefaultNotNull;

        /// <summary>
        /// Takes a snapshot of current balances and stock value, which matches a report only while
        /// its period includes today.
        /// </summary>
        public void ComputeCurrentInventory()
        {
            GiftCards = GiftTransaction.GetTotalActiveCards();
            SecurityDeposit = InternetOrder.FindReservations().Sum(r => r.SecurityDepositMade);
            CreditNotes = Credit.FindTotal();

            if (Settings.Current.EnablePoints && Settings.Current.StampExchangeNb > 0)
            {
                using (var conn = Sql.GetConnection())
                {
                    // Sums, over customers holding at least one exchange's worth of points, their
                    // points divided by the exchange count and multiplied by the exchange value.
                    var cmd = new SqlCommand("select sum(points / @pNb * @pValue) from customer (nolock) where points >= @pNb", conn);
                    cmd.Parameters.AddWithValue("@pNb", Settings.Current.StampExchangeNb);
                    cmd.Parameters.AddWithValue("@pValue", Settings.Current.StampExchangeValue);
                    PointsValue = Sql.DbNullToInt(cmd.ExecuteScalar());
                }
            }

            foreach (var p in Product.FindAll())
            {
                // Only inventory products with a non-negative price count, and each active store
                // is valued only when the product's total cost is positive and its quantity,
                // including quantity in transfer, is positive.
                if (p.Type == Pos.Shared.ProductType.InventoryProduct && p.Price >= 0)
                {
                    foreach (var s in Db.Stores.ActiveStores)
                    {
                        var cost = p.CostTotal;
                        if (cost > 0)
                        {
                            var rps = GetReportForStore(s.Id);
                            var inventory = p.GetInventoryForStore(s.Id);
                            var qty = inventory.Qty + inventory.QtyInTransfer;
                            if (qty > 0)
                            {
                                var total = qty * cost;
                                rps.TotalInventory += total;

                                if (rps.InventoryPerCategory == null)
                                    rps.InventoryPerCategory = new Dictionary<int, decimal>();

                                // Every category id in IdCategoryDefaultComplete except 1 receives
                                // the full value. Category totals can therefore overlap and need
                                // not add up to TotalInventory.
                                foreach (var idCat in p.IdCategoryDefaultComplete)
                                    if (idCat != 1)
                                        Util.AddToDictionary(rps.InventoryPerCategory, idCat, total);
                            }
                        }
                    }
                }
            }

            foreach (var tr in TransferRequestController.FindAll())
            {
                // Only requests with some units sent but not all received count. For example, 10
                // sent and 6 received adds 4 times the product's total cost to the destination
                // store.
                if (tr.NbTransfered > 0 && tr.NbReceived < tr.NbTransfered)
                {
                    GetReportForStore(tr.IdStoreTo).InventoryInTransfer += (tr.NbTransfered - tr.NbReceived) * (Product.Cache(tr.IdProduct)?.CostTotal ?? 0);
                }
            }
        }

        /// <summary>
        /// Id 0 returns a newly built sum of all stores that is not stored in the report, so
        /// changes made to that result are lost. Any other id creates its entry on first use.
        /// </summary>
        public ReportForOneStore GetReportForStore(int idStore)
        {
            if (idStore == 0)
                return GetReportForAllStores();

            if (ReportPerStore == null)
                ReportPerStore = new Dictionary<int, ReportForOneStore>();

            ReportForOneStore v;
            if (!ReportPerStore.TryGetValue(idStore, out v))
            {
                v = new ReportForOneStore();
                v.IdStore = idStore;
                ReportPerStore.Add(idStore, v);
            }

            return v;
        }

        /// <summary>
        /// Returns the inclusive last day of the period. For example, a monthly report starting
        /// January 1 ends on January 31. Daily and Custom return the start date itself.
        /// </summary>
        static DateTime GetDateEnd(DateTime dateStart, ReportType type)
        {
            switch (type)
            {
                case ReportType.Weekly: return dateStart.AddDays(6);
                case ReportType.Monthly: return dateStart.AddMonths(1).AddDays(-1);
                case ReportType.Yearly: return dateStart.AddYears(1).AddDays(-1);
                default: return dateStart.AddDays(1).AddDays(-1); ;
            }
        }

        public ReportForOneStore GetReportForAllStores()
        {
            // Built fresh on every call from both the transaction totals and the inventory figures
            // of each store.
            var r = new ReportForOneStore();

            if (ReportPerStore != null)
                foreach (var rps in ReportPerStore.Values)
                {
                    r.Add(rps);
                    r.AddInventory(rps);
                }

            return r;
        }


        // Combine the report data with the other report, this equal adding the two reports.
        public void Add(Report anotherReportToCombine)
        {
            // The start date stays as it is, so the other report is expected to cover the days
            // that follow this one.
            this.DateEnd = anotherReportToCombine.DateEnd;

            if (anotherReportToCombine.ReportPerStore != null)
                foreach (var rps in anotherReportToCombine.ReportPerStore)
                {
                    var myRPS = GetReportForStore(rps.Key);
                    myRPS.Add(rps.Value);
                }
        }

        public DateTime PreviousStartingDate
        {
            get
            {
                return GetPreviousDate(DateStart, Type);
            }
        }

        /// <summary>
        /// Steps back one period of the given type. Custom and Daily both step back one day.
        /// </summary>
        static DateTime GetPreviousDate(DateTime date, ReportType type)
        {
            DateTime v;

            switch (type)
            {
                case ReportType.Weekly: v = date.AddDays(-7); break;
                case ReportType.Monthly: v = date.AddMonths(-1); break;
                case ReportType.Yearly: v = date.AddYears(-1); break;
                default: v = date.AddDays(-1); break;
            }

            return v;
        }

        /// <summary>
        /// Cached after the first access and not serialized, so a report read from the database
        /// computes it again.
        /// </summary>
        private Report _comparaisonData;
        /// <summary>
        /// Medians over earlier periods. Daily uses the same weekday in each of the previous 14
        /// weeks, Weekly the previous 5 weeks, Monthly the previous 3 months and Yearly the
        /// previous year. Each Get here may compute and save daily reports.
        /// </summary>
        public Report ComparaisonData
        {
            get
            {
                if (_comparaisonData == null)
                {
                    var datas = new List<Report>();

                    var dt = DateStart;
                    int nb = 1, i;
                    switch (Type)
                    {
                        case ReportType.Monthly: nb = 3; break;
                        case ReportType.Weekly: nb = 5; break;
                        case ReportType.Daily: nb = 14; break;
                    }

                    if (Type == ReportType.Custom)
                    {
                        int nbDays = NbDays;
                        // Custom compares with the equally long period just before. For example,
                        // the 10th to the 16th gives NbDays 6 and compares with the 3rd to the
                        // 9th.
                        dt = dt.AddDays(-nbDays - 1);
                        datas.Add(ComputeReport(dt, DateStart.AddDays(-1), Type, Scope, 0));
                    }
                    else
                    {
                        for (i = 0; i < nb; i++)
                        {
                            if (Type == ReportType.Daily)
                                dt = dt.AddDays(-7);
                            else
                                dt = GetPreviousDate(dt, Type);

                            datas.Add(Get(dt, Type, Scope, 0));
                        }
                    }

                    _comparaisonData = new Report();
                    _comparaisonData.Type = Type;
                    _comparaisonData.IdGroup = IdGroup;

                    // Balance snapshots come from the most recent compared period rather than a
                    // median.
                    _comparaisonData.GiftCards = datas.First().GiftCards;
                    _comparaisonData.SecurityDeposit = datas.First().SecurityDeposit;
                    _comparaisonData.CreditNotes = datas.First().CreditNotes;

                    // Only active stores get comparison figures; stores that are no longer active
                    // are left out.
                    foreach (var store in Db.Stores.ActiveStores)
                    {
                        var rps = _comparaisonData.GetReportForStore(store.Id);
                        rps.TotalRefund = GetMedian(datas.Select(r => r.GetReportForStore(store.Id).TotalRefund));
                        rps.Sales = GetMedian(datas.Select(r => r.GetReportForStore(store.Id).Sales));
                        rps.NbSales = GetMedian(datas.Select(r => r.GetReportForStore(store.Id).NbSales));
                        rps.NbItems = GetMedian(datas.Select(r => r.GetReportForStore(store.Id).NbItems));
                        rps.CostMaterial = GetMedian(datas.Select(r => r.GetReportForStore(store.Id).CostMaterial));
                        rps.CostShipping = GetMedian(datas.Select(r => r.GetReportForStore(store.Id).CostShipping));
                        rps.CostCustoms = GetMedian(datas.Select(r => r.GetReportForStore(store.Id).CostCustoms));
                        rps.CostBuild = GetMedian(datas.Select(r => r.GetReportForStore(store.Id).CostBuild));
                        rps.CostLabor = GetMedian(datas.Select(r => r.GetReportForStore(store.Id).CostLabor));
                        rps.TotalInventory = datas.First().GetReportForStore(store.Id).TotalInventory;

                        // The categories are those sold in the compared periods.
                        var idCats = datas.Select(r => r.GetReportForStore(store.Id)).SelectMany(r => { r.ComputeSalesAndCostPerCategory(); return r.SalesPerCategory?.Keys ?? Enumerable.Empty<int>(); }).Distinct().ToList();
                        rps.SalesPerCategory = new Dictionary<int, decimal>();
                        foreach (var idCat in idCats)
                            rps.SalesPerCategory.Add(idCat, GetMedian(datas.Select(r => r.GetReportForStore(store.Id).GetSalesByCategory(idCat))));

                        rps.CostPerCategory = new Dictionary<int, decimal>();
                        foreach (var idCat in idCats)
                            rps.CostPerCategory.Add(idCat, GetMedian(datas.Select(r => r.GetReportForStore(store.Id).GetCostByCategory(idCat))));

                        rps.QtyPerCategory = new Dictionary<int, decimal>();
                        foreach (var idCat in idCats)
                            rps.QtyPerCategory.Add(idCat, GetMedian(datas.Select(r => r.GetReportForStore(store.Id).GetQtyByCategory(idCat))));
                    }

                    // A daily report compares balances and inventory with the previous day instead
                    // of the same weekday in earlier weeks.
                    if (Type == ReportType.Daily)
                    {
                        var datePrevious = Get(DateStart.AddDays(-1), ReportType.Daily, Scope, 0);

                        _comparaisonData.GiftCards = datePrevious.GiftCards;
                        _comparaisonData.SecurityDeposit = datePrevious.SecurityDeposit;
                        _comparaisonData.CreditNotes = datePrevious.CreditNotes;

                        foreach (var store in Db.Stores.ActiveStores)
                        {
                            var rps = _comparaisonData.GetReportForStore(store.Id);
                            var rpsPrev = datePrevious.GetReportForStore(store.Id);
                            rps.TotalInventory = rpsPrev.TotalInventory;
                            rps.InventoryInTransfer = rpsPrev.InventoryInTransfer;
                        }
                    }
                }


                return _comparaisonData;
            }
        }

        /// <summary>
        /// Sorts and takes the middle value, averaging the two middle values for an even count. For
        /// example, 5, 1, 3, 9 sorts to 1, 3, 5, 9 and gives (3 + 5) / 2 = 4. An empty source gives
        /// 0.
        /// </summary>
        static decimal GetMedian(IEnumerable<decimal> source)
        {
            int count = source.Count();
            if (count == 0)
                return 0;

            if (count == 1)
                return source.First();

            // The source is enumerated again by Count, the sort and ElementAt, so a lazy
            // projection is evaluated several times.
            source = from n in source orderby n select n;
            int middleIndex = count / 2;

            if (count % 2 == 0)
                return (source.ElementAt(middleIndex - 1) + source.ElementAt(middleIndex)) / 2.0m;

            return source.ElementAt(middleIndex);
        }

        static int GetMedian(IEnumerable<int> source)
        {
            // The cast truncates a half median, so 1 and 2 give 1.
            return (int)GetMedian(source.Select(i => (decimal)i));
        }

        /// <summary>
        /// protobuf-net serialization driven by the DataMember orders.
        /// </summary>
        private byte[] Serialized()
        {
            var ms = new MemoryStream();
            Serializer.Serialize(ms, this);
            return ms.ToArray();
        }

        public static Report Deserialize(byte[] data)
        {
            return Serializer.Deserialize<Report>(new MemoryStream(data));
        }

        public void Save()
        {
            if (Type != ReportType.Daily)
                return;

            using (var conn = Sql.GetConnection())
            {
                if (Id == 0)
                {
                    var cmd1 = new SqlCommand("insert into Reports (date, scope) values (@pDate, @pscope); select @@identity", conn);
                    cmd1.Parameters.Add("@pDate", SqlDbType.Date).Value = DateStart;
                    cmd1.Parameters.Add("@pscope", SqlDbType.Int).Value = (int)Scope;
                    Id = Sql.DbNullToInt(cmd1.ExecuteScalar());
                }

                var cmd = new SqlCommand("update Reports set data = @pData where id = @pId", conn);
                cmd.Parameters.Add("@pId", SqlDbType.Int).Value = Id;
                cmd.Parameters.Add("@pData", SqlDbType.VarBinary).Value = Serialized();
                cmd.ExecuteNonQuery();
            }
        }

        public override string ToString()
        {
            return String.Format("{0} {1} {2}", TypeStr, DateStart.ToShortDateString(), Scope);
        }

        public void Invalidate()
        {
            // Already invalidated reports are skipped to avoid a needless write.
            if (ComputedVersion == 0)
                return;

            // A version of 0 is below ReportComputeVersion, so the next Load rebuilds the report.
            ComputedVersion = 0;
            Save();
        }

        public static void Invalidate(DateTime date)
        {
            // Each scope has its own stored row; a scope with no row for the date is skipped.
            LoadFromDatabase(date, ReportScope.All)?.Invalidate();
            LoadFromDatabase(date, ReportScope.InStoreOnly)?.Invalidate();
            LoadFromDatabase(date, ReportScope.WebOnly)?.Invalidate();
        }

        // Return all report that have been computed
        public static List<Report> FindAll()
        {
            var reports = new List<Report>();

            // The first day is the earliest datecreated in the [order] table with type 1. One
            // All-scope daily report per day from then up to today comes from Get, which can
            // compute and save many reports. No row gives DateTime.MinValue and an empty list.
            var dateFirstComputedReport = Sql.DbNullToDateTime(Sql.ExectScalar(String.Format("select top 1 datecreated from {0} where type = {1} order by id", "[order]", 1)));
            if (dateFirstComputedReport != DateTime.MinValue)
                for (DateTime d = dateFirstComputedReport; d <= DateTime.Today; d = d.AddDays(1))
                    reports.Add(Get(d, ReportType.Daily, ReportScope.All));

            return reports;
        }
    }
}
