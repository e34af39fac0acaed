using Oblelor;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using WebSite;
using System.Data.SqlClient;

namespace Pos.Shared
{
    /// <summary>
    /// One row per calendar day holding per-product, per-store sale totals, stored as a protobuf
    /// blob in SalesStats.
    /// </summary>
    [DataContract()]
    public class SaleStats
    {
        /// <summary>
        /// 104 weeks, i.e. two years of data.
        /// </summary>
        public const int DataSetNbWeeks = 52 * 2;

        [DataMember(Order = 1)] public DateTime Date { get; set; }
        [DataMember(Order = 2)] public List<SalePerStoreAndProduct> Stat { get; set; }

        private byte[] Serialized()
        {
            var ms = new MemoryStream();
            Serializer.Serialize(ms, this);
            return ms.ToArray();
        }

        private static SaleStats DeSerialized(byte[] data)
        {
            return Serializer.Deserialize<SaleStats>(new MemoryStream(data));
        }

        public override string ToString()
        {
            // The count follows the date with no separator; throws if Stat is null.
            return Date.ToShortDateString() + $"{Stat.Count} stats ";
        }

        public static SaleStats Select(DateTime date)
        {
            using (var con = Sql.GetConnection())
            {
                var cmd = new SqlCommand($"select top 1 data from SalesStats (nolock) where date = @pDate", con);
                cmd.Parameters.Add("@pDate", System.Data.SqlDbType.Date).Value = date;
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        return DeSerialized((byte[])dr[0]);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Recomputes from the most recent stored day (included, since it may have been partial) up
        /// to today. With no stats yet, starts from the first sale; with no sales, does nothing.
        /// </summary>
        public static void RecomputeToDate()
        {
            // Orders by id, so this assumes days were inserted in date order.
            var mostRecent = Sql.DbNullToDateTime(Sql.ExectScalar("select top 1 date from SalesStats (nolock) order by id desc"));
            if (mostRecent == DateTime.MinValue)
            {
                mostRecent = Sql.DbNullToDateTime(Sql.ExectScalar("select top 1 datecreated from [order] (nolock) where type = 1 order by id"));
                if (mostRecent == DateTime.MinValue)
                    return;
            }

            mostRecent = mostRecent.Date;

            do
            {
                var rs = ComputeForDate(mostRecent);
                rs.Save();
                mostRecent = mostRecent.AddDays(1);
            } while (mostRecent <= DateTime.Now);
        }

        /// <summary>
        /// Delete then insert keeps at most one row per date; a day with no stats leaves no row at
        /// all.
        /// </summary>
        public void Save()
        {
            using (var con = Sql.GetConnection())
            {
                var cmd = new SqlCommand($"delete from SalesStats where date = @pDate", con);
                cmd.Parameters.Add("@pDate", System.Data.SqlDbType.Date).Value = Date;
                cmd.ExecuteNonQuery();

                if (Stat == null || Stat.Count == 0)
                    return;

                cmd = new SqlCommand($"insert into SalesStats (date, data) values (@pDate, @pData)", con);
                cmd.Parameters.Add("@pDate", System.Data.SqlDbType.Date).Value = Date;
                cmd.Parameters.Add("@pData", System.Data.SqlDbType.VarBinary).Value = Serialized();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// One entry per product and store pair for that day; lines with zero quantity are skipped.
        /// </summary>
        public static SaleStats ComputeForDate(DateTime date)
        {
            var transactions = Transaction.FindByDate(date, TransactionType.Sales);

            Dictionary<string, SalePerStoreAndProduct> stats = new Dictionary<string, SalePerStoreAndProduct>();

            var result = new SaleStats();
            result.Date = date;

            foreach (var transaction in transactions)
            {
                transaction.LoadLines();
                foreach (var line in transaction.Lines)
                {
                    if (line.Qty == decimal.Zero)
                        continue;

                    var key = $"{line.IdProduct}-{transaction.IdStore}";

                    if (!stats.TryGetValue(key, out var stat))
                    {
                        stat = new SalePerStoreAndProduct();
                        stat.IdProduct = line.IdProduct;
                        stat.IdStore = transaction.IdStore;
                        stats.Add(key, stat);
                    }

                    stat.Qty += line.Qty;
                    // Price is the gross amount before line discount, e.g. 3 × 10.00 = 30.00;
                    // Total subtracts Discount.
                    stat.Price += line.UnitPrice * line.Qty;
                    stat.Discount += line.Discount;
                }
            }


            result.Stat = stats.Values.ToList();
            return result;
        }

        /// <summary>
        /// Refreshes stats first, so every call may recompute the latest days. Both bounds are
        /// inclusive, and the same product and store appear once per day rather than merged.
        /// </summary>
        public static List<SalePerStoreAndProduct> GetTotalStatsBetween(DateTime from, DateTime to)
        {
            RecomputeToDate();

            var result = new List<SalePerStoreAndProduct>();
            using (var con = Sql.GetConnection())
            {
                var cmd = new SqlCommand($"select data from SalesStats (nolock) where date >= @pFrom and date <= @pTo order by id", con);
                cmd.Parameters.Add("@pFrom", System.Data.SqlDbType.Date).Value = from;
                cmd.Parameters.Add("@pTo", System.Data.SqlDbType.Date).Value = to;
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        SaleStats s = DeSerialized((byte[])dr[0]);
                        result.AddRange(s.Stat);
                    }
                }
            }

            return result;
        }

        public static List<SaleStats> GetStatsSince(DateTime since, DateTime? to = null)
        {
            var result = new List<SaleStats>();
            using (var con = Sql.GetConnection())
            {
                string whereClause = null;
                // The doubled braces leave a literal {0}, later filled by string.Format with the
                // where clause, or removed when there are no bounds.
                var cmd = new SqlCommand($"select data from SalesStats (nolock) {{0}} order by id", con);
                if (since != DateTime.MinValue)
                {
                    whereClause = "where date >= @pDate";
                    cmd.Parameters.Add("@pDate", System.Data.SqlDbType.Date).Value = since;
                }

                // Unlike since, the to bound is exclusive.
                if (to != null)
                {
                    whereClause += whereClause == null ? "where date < @pto" : " and date < @pto";
                    cmd.Parameters.Add("@pTo", System.Data.SqlDbType.Date).Value = to.Value;
                }

                cmd.CommandText = string.Format(cmd.CommandText, whereClause);

                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        result.Add(DeSerialized((byte[])dr[0]));
                    }
                }
            }

            // Sorted by date because the Group methods rely on ascending dates.
            return result.OrderBy(r => r.Date).ToList();
        }

        /// <summary>
        /// Input must be sorted by date. Groups are 7 days long from the first day, and the first
        /// group ends on the first startWeekDay on or after that day. Entries are concatenated, not
        /// merged.
        /// </summary>
        public static List<SaleStats> GroupByWeek(List<SaleStats> result, DayOfWeek startWeekDay = DayOfWeek.Monday)
        {
            if (!result.Any())
                return new List<SaleStats>();

            var startWeek = result.First().Date;
            while (startWeek.DayOfWeek != startWeekDay)
            {
                startWeek = startWeek.AddDays(1);
            }

            var nextWeek = startWeek == result.First().Date ? startWeek.AddDays(7) : startWeek;
            // Resets to the first day, so the first group may be shorter than 7 days. For example,
            // starting on a Wednesday with Monday as startWeekDay, the first group covers
            // Wednesday to Sunday.
            startWeek = result.First().Date;

            var newResult = new List<SaleStats>();
            SaleStats curWeek = null;

            foreach (var r in result)
            {
                if (curWeek == null)
                {
                    if (r.Date < startWeek)
                        continue;

                    curWeek = new SaleStats();
                    curWeek.Date = startWeek;
                    curWeek.Stat = new List<SalePerStoreAndProduct>(r.Stat);
                    newResult.Add(curWeek);
                }
                else
                {
                    // A gap longer than a week starts only one new group at nextWeek, so later
                    // days can fall under an earlier group's date.
                    if (r.Date < nextWeek)
                    {
                        curWeek.Stat.AddRange(r.Stat);
                    }
                    else
                    {
                        startWeek = nextWeek;
                        nextWeek = startWeek.AddDays(7);
                        curWeek = new SaleStats();
                        curWeek.Date = startWeek;
                        curWeek.Stat = new List<SalePerStoreAndProduct>(r.Stat);
                        newResult.Add(curWeek);
                    }
                }
            }

            return newResult;
        }

        /// <summary>
        /// Input must be sorted by date. Days of the first, possibly partial, month are skipped,
        /// because grouping starts on the first of the next month.
        /// </summary>
        public static List<SaleStats> GroupByMonth(List<SaleStats> result)
        {
            if (!result.Any())
                return new List<SaleStats>();

            var startMonth = result.First().Date;
            startMonth = new DateTime(startMonth.Year, startMonth.Month, 1).AddMonths(1);

            var nextMonth = startMonth.AddMonths(1);

            var newResult = new List<SaleStats>();
            SaleStats curMonth = null;

            foreach (var r in result)
            {
                if (curMonth == null)
                {
                    if (r.Date < startMonth)
                        continue;

                    curMonth = new SaleStats();
                    curMonth.Date = startMonth;
                    curMonth.Stat = new List<SalePerStoreAndProduct>(r.Stat);
                    newResult.Add(curMonth);
                }
                else
                {
                    if (r.Date < nextMonth)
                    {
                        curMonth.Stat.AddRange(r.Stat);
                    }
                    else
                    {
                        startMonth = nextMonth;
                        nextMonth = startMonth.AddMonths(1);
                        curMonth = new SaleStats();
                        curMonth.Date = startMonth;
                        curMonth.Stat = new List<SalePerStoreAndProduct>(r.Stat);
                        newResult.Add(curMonth);
                    }
                }
            }

            return newResult;
        }

        /// <summary>
        /// Input must be sorted by date. Grouping starts on January 1 of the first year, so no day
        /// is skipped. A gap of more than a year shifts labels as in GroupByWeek.
        /// </summary>
        public static IEnumerable<SaleStats> GroupByYear(List<SaleStats> result)
        {
            if (!result.Any())
                return new List<SaleStats>();

            var startYear = result.First().Date;
            startYear = new DateTime(startYear.Year, 1, 1);

            var nextYear = startYear.AddYears(1);

            var newResult = new List<SaleStats>();
            SaleStats curYear = null;

            foreach (var r in result)
            {
                if (curYear == null)
                {
                    if (r.Date < startYear)
                        continue;

                    curYear = new SaleStats();
                    curYear.Date = startYear;
                    curYear.Stat = new List<SalePerStoreAndProduct>(r.Stat);
                    newResult.Add(curYear);
                }
                else
                {
                    if (r.Date < nextYear)
                    {
                        curYear.Stat.AddRange(r.Stat);
                    }
                    else
                    {
                        startYear = nextYear;
                        nextYear = startYear.AddYears(1);
                        curYear = new SaleStats();
                        curYear.Date = startYear;
                        curYear.Stat = new List<SalePerStoreAndProduct>(r.Stat);
                        newResult.Add(curYear);
                    }
                }
            }

            return newResult;
        }
    }

    [DataContract()]
    public class SalePerStoreAndProduct
    {
        [DataMember(Order = 1)] public int IdProduct { get; set; }
        [DataMember(Order = 2)] public int IdStore { get; set; }
        [DataMember(Order = 3)] public decimal Qty { get; set; }
        [DataMember(Order = 4)] public decimal Price { get; set; }
        [DataMember(Order = 5)] public decimal Discount { get; set; }


        /// <summary>
        /// Net amount after line discounts.
        /// </summary>
        public decimal Total => Price - Discount;

        public override string ToString()
        {
            return $"Product #{IdProduct} Qty:{Qty} Store #{IdStore}";
        }
    }
}
