using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Oblelor;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using WebSite;

namespace Pos.Shared
{
    /// <summary>
    /// Filter for one sales summary: empty or null store and till arrays mean no restriction;
    /// DateTo is exclusive.
    /// </summary>
    [DataContract]
    public class SalesSummaryRequest : RpcRequestOverWebSocket
    {
        [DataMember(Order = 1)] public int[] IdStores;
        [DataMember(Order = 2)] public int[] IdPos;
        [DataMember(Order = 3)] public DateTime DateFrom;
        [DataMember(Order = 4)] public DateTime DateTo;

        [DataMember(Order = 5)] public int IdCustomerGroupFilter;
        [DataMember(Order = 6)] public ReportScope Scope;

        public override ObjectType ObjType => ObjectType.SalesSummaryRequest;
    }

    [DataContract()]
    public class SalesSummary
    {
        [DataMember(Order = 1)] public decimal TotalCollected;
        [DataMember(Order = 2)] public decimal Refund;
        [DataMember(Order = 3)] public decimal Discount;
        [DataMember(Order = 4)] public decimal Cost;
        [DataMember(Order = 5)] public decimal CostTransport;
        [DataMember(Order = 6)] public decimal CostCustoms;
        [DataMember(Order = 7)] public decimal CostLabor;
        [DataMember(Order = 8)] public decimal CostBuild;

        [DataMember(Order = 9)] public decimal TPS;
        [DataMember(Order = 10)] public decimal TVQ;

        [DataMember(Order = 11)] public decimal PreparationFee;
        [DataMember(Order = 12)] public decimal Shipping;

        [DataMember(Order = 13)] public decimal GlobalDiscount;
        [DataMember(Order = 14)] public decimal AmountPayWithPoints;

        [DataMember(Order = 15)] public decimal NetSales;
        [DataMember(Order = 16)] public decimal InternetSales;

        [DataMember(Order = 17)] public decimal GiftCardSold;
        [DataMember(Order = 18)] public decimal SecurityDepositSold;
        [DataMember(Order = 19)] public decimal SecurityDepositUsed;
        [DataMember(Order = 20)] public decimal PettyCash;
        [DataMember(Order = 21)] public decimal CreditNoteWithoutInvoice;


        /// <summary>
        /// Excluded from XML serialization; PaymentsBuffer carries the same data as a protobuf byte
        /// array.
        /// </summary>
        [DataMember(Order = 22)] [XmlIgnore] public Payments Payments;
        [DataMember(Order = 23)] public int NbSales;
        [DataMember(Order = 24)] public int NbItems;
        [DataMember(Order = 25)] public HashSet<int> Customers;


        [DataMember(Order = 27)] public List<EmployeStats> StatsPerEmployee;


        /// <summary>
        /// Getter serializes the current Payments and setter replaces it, so each read allocates a
        /// fresh array.
        /// </summary>
        public byte[] PaymentsBuffer
        {
            get
            {
                var ms = new MemoryStream();
                Serializer.Serialize(ms, Payments);
                return ms.ToArray();
            }
            set
            {
                var ms = new MemoryStream(value);
                Payments = Serializer.Deserialize<Payments>(ms);
            }
        }

        [DataContract()]
        public class EmployeStats
        {
            [DataMember(Order = 1)] public string Name;
            [DataMember(Order = 2)] public int NbSales;
            [DataMember(Order = 3)] public decimal SalesTotal;
            [DataMember(Order = 4)] public int NbItemsTotal;


            public EmployeStats(string name)
            {
                Name = name;
            }

            public EmployeStats()
            {
                Name = string.Empty;
            }
        }

        /// <summary>
        /// Builds "(idStore = a or idStore = b) and (idPos = c)". Values are ints, so inlining them
        /// into the SQL cannot inject text. Appends nothing when both filters are empty.
        /// </summary>
        private static void SetStorePosFilter(StringBuilder sbWhereClause, int[] idStores, int[] idPos)
        {
            if (idStores != null && idStores.Length > 0)
            {
                sbWhereClause.Append("(");
                bool first = true;
                foreach (var i in idStores)
                {
                    if (!first)
                    {
                        sbWhereClause.Append(" or ");
                    }

                    sbWhereClause.AppendFormat("idStore = {0}", i);

                    first = false;
                }

                sbWhereClause.Append(")");
            }

            if (idPos != null && idPos.Length > 0)
            {
                if (sbWhereClause.Length > 0)
                {
                    sbWhereClause.Append(" and ");
                }

                sbWhereClause.Append("(");
                bool first = true;
                foreach (var i in idPos)
                {
                    if (!first)
                    {
                        sbWhereClause.Append(" or ");
                    }

                    sbWhereClause.AppendFormat("idPos = {0}", i);

                    first = false;
                }

                sbWhereClause.Append(")");
            }
        }

        /// <summary>
        /// Aggregates every type 1 order in [DateFrom, DateTo) into one summary, then adds petty
        /// cash and credit notes without an invoice.
        /// </summary>
        public static SalesSummary Get(SalesSummaryRequest request)
        {
            var result = new SalesSummary();

            StringBuilder sbWhereClause = new StringBuilder();
            SetStorePosFilter(sbWhereClause, request.IdStores, request.IdPos);
            if (sbWhereClause.Length > 0)
            {
                // The filter follows fixed conditions in the query, so it needs a leading "and"
                // only when something was appended.
                sbWhereClause.Insert(0, " and ");
            }
            if (request.Scope == ReportScope.WebOnly)
            {
                sbWhereClause.Append(" and isweb = 1 ");
            } else if (request.Scope == ReportScope.InStoreOnly)
            {
                sbWhereClause.Append(" and isweb = 0 ");
            }

            var filterIds = new HashSet<int>();

            // Touched only for its side effect of initializing the default database before
            // connections are opened.
            _ = GlobalDb.DefaultNotNull;

            using (var con = Sql.GetConnection())
            {
                var cmd = new SqlCommand($"select * from [order] (nolock) where DateCreated >= @pDateFrom and DateCreated < @pDateTo and type = 1 {sbWhereClause}", con);
                cmd.Parameters.Add("@pDateFrom", System.Data.SqlDbType.DateTime).Value = request.DateFrom;
                cmd.Parameters.Add("@pDateTo", System.Data.SqlDbType.DateTime).Value = request.DateTo;
                cmd.CommandTimeout = 60;
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        Transaction t = new Transaction();
                        t.Hydrate(dr);

                        // With a group filter, orders without a customer and those whose customer
                        // is missing or not in the group are excluded from every total, including
                        // payments and employee stats.
                        if (request.IdCustomerGroupFilter != 0)
                        {
                            if (t.IdCustomer == 0)
                            {
                                filterIds.Add(t.Id);
                                continue;
                            }

                            var customer = t.Customer;

                            if (customer == null || !customer.IsPartOfGroup(request.IdCustomerGroupFilter))
                            {
                                filterIds.Add(t.Id);
                                continue;
                            }
                        }

                        // Must run before the t.Ext totals below are read.
                        t.EnsureExtCalculated();

                        if (t.IdCustomer != 0)
                        {
                            if (result.Customers == null) result.Customers = new HashSet<int>();
                            result.Customers.Add(t.IdCustomer);
                        }

                        if (t.Payment != null)
                        {
                            if (result.Payments == null) result.Payments = new Payments();
                            result.Payments += t.Payment;
                        }
                        result.Discount += t.Ext.Discount;
                        result.Refund += t.Ext.Refund;
                        result.Shipping += t.ShippingCost;
                        result.PreparationFee += t.PreparationFee;
                        result.GlobalDiscount += t.GlobalDiscount;
                        result.AmountPayWithPoints += t.AmountPayWithPoints;
                        result.NetSales += t.NetSales;
                        result.NbItems += t.NbItems;
                        result.TPS += t.Tax1;
                        result.TVQ += t.Tax2;
                        // Orders without payment add nothing to TotalCollected but still count
                        // toward other totals.
                        result.TotalCollected += t.Payment?.Total ?? System.Decimal.Zero;

                        // Orders made only of a security deposit are summed in amounts but not
                        // counted as sales.
                        if (!t.IsSecurityDepositOnly)
                        {
                            result.NbSales++;
                        }

                        if (t.IsWeb)
                        {
                            result.InternetSales += t.SubTotalItemNoGiftCardNoSecurityDeposit;
                        }

                        result.SecurityDepositUsed += t.Ext.SecurityDepositUsed;
                        result.SecurityDepositSold += t.Ext.SecurityDepositSold;

                        result.Cost += t.Ext.Cost;

                        result.CostTransport += t.Ext.CostTransport;
                        result.CostCustoms += t.Ext.CostCustoms;
                        result.CostBuild += t.Ext.CostBuild;
                        result.CostLabor += t.Ext.CostLabor;
                        result.GiftCardSold += t.Ext.GiftCardSold;

                        if (t.Employee != null)
                        {
                            if (result.StatsPerEmployee == null)
                            {
                                result.StatsPerEmployee = new List<EmployeStats>();
                            }

                            foreach (var employeeAmount in t.ParseEmployeeAmounts())
                            {
                                // Employees are merged by name, so two employees with the same
                                // name share one entry.
                                var empStat = result.StatsPerEmployee.FirstOrDefault(s => s.Name == employeeAmount.Employee);
                                if (empStat == null)
                                {
                                    empStat = new EmployeStats(employeeAmount.Employee);
                                    result.StatsPerEmployee.Add(empStat);
                                }

                                // Only positive amounts count as a sale; refunds lower SalesTotal
                                // without lowering NbSales.
                                if (employeeAmount.Amount > decimal.Zero)
                                {
                                    empStat.NbSales++;
                                }
                                empStat.SalesTotal += employeeAmount.Amount;
                                empStat.NbItemsTotal += employeeAmount.NbItems;
                            }
                        }
                    }
                }

                if (result.Payments != null)
                {
                    // Card_POS_OLD is folded into Card_POS so the report shows a single
                    // card-at-till total, e.g. 100 + 20 gives Card_POS 120 and Card_POS_OLD 0.
                    result.Payments.Set(PaymentMethod.Card_POS, result.Payments.Get(PaymentMethod.Card_POS) + result.Payments.Get(PaymentMethod.Card_POS_OLD));
                    result.Payments.Set(PaymentMethod.Card_POS_OLD, decimal.Zero);
                }
            }

            using (var con = Sql.GetConnection())
            {
                // Reuses the same store, till and web filter as the main query, but only the
                // amount column is summed.
                var cmd = new SqlCommand($"select Amount, Payments from [order] (nolock) where DateCreated >= @pDateFrom and DateCreated < @pDateTo and type = {(int)TransactionType.PettyCash} {sbWhereClause}", con);
                cmd.Parameters.Add("@pDateFrom", System.Data.SqlDbType.DateTime).Value = request.DateFrom;
                cmd.Parameters.Add("@pDateTo", System.Data.SqlDbType.DateTime).Value = request.DateTo;
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        result.PettyCash += Util.ToDecimal(dr["amount"]);
                    }
                }
            }



            // Credit notes are filtered by date only; store, till, scope and customer group do not
            // apply here.
            result.CreditNoteWithoutInvoice = Credit
               .FindByDate(request.DateFrom, request.DateTo)
               .Where(c => c.IdTransaction == 0)
               .Sum(c => c.Amount);
               

            return result;
        }
    }
}
