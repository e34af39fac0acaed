using System;
using System.Linq;
using Oblelor;
using Pos.Shared;
using Util = Pos.Shared.Util;

namespace WebSite.Counter {
    public class CounterNbBulkItem : CounterBase {
        /// <summary>
        /// Only sales count. Each sold-by-weight line moves the counter by one: -1 for a negative
        /// quantity, +1 otherwise.
        /// </summary>
        public override void ProcessTransactionCompleted(Transaction transaction) {
            if(transaction.Type != TransactionType.Sales)
                return;

            foreach(var line in transaction.Lines) {
                if(line.Product?.SaleByWeight ?? false) {
                    IncreaseValue(line.Qty >= 0 ? 1 : -1);
                }
            }
        }

        /// <summary>
        /// Rebuilds per-day counts from orders dated after the last stored count, then reloads the
        /// running value and the historical sum.
        /// </summary>
        protected override void Recalculate() {
            var dates = GetLastCountInDatabase();
            // With no stored count yet, counting starts from the first order ever created.
            if(dates == DateTime.MinValue) {
                dates = Sql.DbNullToDateTime(Sql.ExectScalar("select top 1 datecreated from [order] order by id"));
                if(dates == DateTime.MinValue) {
                    return; // no orders in the database
                }
            }

            // Without any sold-by-weight product there is nothing to count and no value is
            // changed.
            var bulkProducts = Product.FindAll().Where(p => p.SaleByWeight).Select(p => p.Id).ToArray();
            if(bulkProducts.Length == 0) {
                return;
            }

            using(var connection = Sql.GetConnection())
            using(var cmd = Sql.CreateCommand(connection, @"select datecreated, qty, orderline.id from orderline 
inner join [order] on orderline.idOrder = [order].id
where type = 1 and 
datecreated > '" + dates.AddDays(1).ToString("yyyy-MM-dd") + @"'
and idproduct in (" + string.Join(",", bulkProducts) + @") 
order by datecreated"))
            using(var reader = cmd.ExecuteReader()) {
                DateTime? date = null;
                decimal count = 0;
                // Rows arrive in date order, so a change of day means the previous day is
                // complete. Example: Mon +,+,- then Tue + stores Mon = 1 and carries Tue = 1.
                while(reader.Read()) {
                    DateTime dateLine = Sql.DbNullToDateTime(reader["datecreated"]);
                    DateTime dateLineDayOnly = dateLine.Date;
                    // if there is already a counter value found from the last day, we store it in the database
                    if(date != null && date != dateLineDayOnly) {
                        InsertCounterValue(date.Value, count);
                        count = 0; // reset to zero, we can count from the next day
                    }
                    decimal line = Sql.DbNullToDecimal(reader["qty"]);
                    // A zero quantity leaves the count unchanged.
                    if(line > 0) {
                        count++;
                    } else if(line < 0) {
                        count--;
                    }
                    date = dateLineDayOnly;
                }
                // Today's count is never stored here. It stays in Value until a later
                // recalculation sees the day has passed.
                if(date == null) {
                    // no line was found after the "last" date, this is the current day
                    var yesterday = DateTime.Today.AddDays(-1);
                    if(dates != yesterday) {
                        // a bulk item was found since the last check. we add a 0 for the missing days
                        InsertCounterValue(yesterday, 0, true);
                    }
                    Value = 0;
                    // no more check needed, we did it in a previous call (this is the current day and already considered empty at the time)
                } else if(date != DateTime.Today) {
                    // a item bulk was found from a day passed by. We store this value and consider the day empty
                    InsertCounterValue(date.Value, count);
                    Value = 0;
                } else {
                    // the day found is today, we store for after
                    Value = count;
                }
            }

            // Historical is the sum of stored daily values only, optionally from HistoricalSince
            // onward.
            var sqlHistorical = $"select sum(value) from {SqlTableValue} where idcounter =  {Id}";
            if(HistoricalSince != null) {
                sqlHistorical += " and date >= '" + HistoricalSince.Value.ToString("yyyy-MM-dd") + "'";
            }
            HistoricalValue = Sql.DbNullToDecimal(Sql.ExectScalar(sqlHistorical));
        }
    }
}
