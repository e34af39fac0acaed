using System;
using System.Collections.Generic;

namespace WebSite {
    using System.Data.SqlClient;
    using System.Linq;
    using Pos.Shared;

    /// <summary>
    /// Each row is one movement on a gift card; a card is all rows sharing the same Number, and its
    /// balance is the sum of their amounts.
    /// </summary>
    public class GiftTransaction {

        public const string SqlTable = "Gift";

        public int    Id          { get; set; }
        public string Number      { get; set; } = "";
        public DateTime Date      { get; set; }
        public decimal Amount     { get; set; }
        public int    IdCustomer  { get; set; }
        public int    IdPOS       { get; set; }
        public DateTime? ValidFrom    { get; set; }
        public DateTime? ValidTo      { get; set; }
        public int        IdTransaction { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string Message { get; set; }


        /// <summary>
        /// Maps one row of the reader; UserID, validity dates, IdTransaction, From, To and Message
        /// may be null in the table, the other columns are cast directly and must hold values.
        /// </summary>
        private void Hydrate(SqlDataReader dr) {
            Date        = (DateTime)dr["Date"];
            IdCustomer  = Sql.DbNullToInt(dr["UserID"]);
            Number      = (string)dr["Number"];
            Id          = (int)dr["Id"];
            Amount      = (decimal)dr["Amount"];
            IdPOS       = (int)dr["IdPOS"];
            ValidFrom   = Sql.DbNullToDateTime(dr["ValidFrom"]);
            ValidTo     = Sql.DbNullToDateTime(dr["ValidTo"]);
            IdTransaction = Sql.DbNullToInt(dr["IdTransaction"]);
            From = Sql.DbNullToString(dr["From"]);
            To = Sql.DbNullToString(dr["To"]);
            Message = Sql.DbNullToString(dr["Message"]);
        }

        public static List<GiftTransaction> Find(string number)
        {
            var list = new List<GiftTransaction>();
            if (string.IsNullOrWhiteSpace(number))
                return list;

            using var cn = Sql.GetConnection();
            try {
                // Rows come back in id order, so the first row of a card is its earliest insert.
                var cmd = new SqlCommand("select * from " + SqlTable + " (nolock) where Number = @pNumber order by id", cn);
                cmd.Parameters.Add("@pNumber", System.Data.SqlDbType.VarChar).Value = number;

                // CloseConnection ties the connection's closing to the reader as well as to the
                // using block.
                var dr = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
                while (dr.Read()) {
                    var t = new GiftTransaction();
                    t.Hydrate(dr);

                    list.Add(t);
                }
            } catch (Exception ex) {
                // The error is logged with the card number and rethrown, so callers still see the
                // failure.
                ExceptionLog.Log("Error in find " + SqlTable + " transaction for number " + number + ".", ex);
                throw;
            }
            return list;
        }

        public void Save() {
            using var cn = Sql.GetConnection();
            try {
                var cmd = new SqlCommand("insert into " + SqlTable + " (gift.Number, gift.UserId, gift.IdPOS, gift.Amount, ValidFrom, ValidTo, IdTransaction, [From],[to], Message) " +
                "values (@pNumber, @pUserId, @pIdPos, @pAmount, @pValidFrom, @pValidTo, @pIdTransaction, @pFrom,@pTo, @pMessage)", cn);
                cmd.Parameters.Add("@pNumber", System.Data.SqlDbType.VarChar).Value = Number;
                cmd.Parameters.Add("@pAmount", System.Data.SqlDbType.Decimal).Value = Amount;
                cmd.Parameters.Add("@pUserId", System.Data.SqlDbType.Int).Value = IdCustomer;
                cmd.Parameters.Add("@pIdPOS", System.Data.SqlDbType.Int).Value = IdPOS;
                cmd.Parameters.Add("@pValidFrom", System.Data.SqlDbType.DateTime).Value = Sql.ToDbNull(ValidFrom);
                cmd.Parameters.Add("@pValidTo", System.Data.SqlDbType.DateTime).Value = Sql.ToDbNull(ValidTo);
                // IdTransaction is a plain int, so it is passed on as it stands, including zero.
                cmd.Parameters.Add("@pIdTransaction", System.Data.SqlDbType.Int).Value = Sql.ToDbNull(IdTransaction);
                cmd.AddParameter("@pFrom", Sql.ToDbNull(From));
                cmd.AddParameter("@pTo", Sql.ToDbNull(To));
                cmd.AddParameter("@pMessage", Sql.ToDbNull(Message));
                cmd.ExecuteNonQuery();
            } catch (Exception ex) {
                ExceptionLog.Log("Error in " + SqlTable + " transaction save for number " + Number + ".", ex);
                throw;
            }
        }

        /// <summary>
        /// Updates only the row with this Id; an Id of 0 from an unsaved object matches no row.
        /// </summary>
        public void SetDate(DateTime date) {
            using var cn = Sql.GetConnection();
            using var cmd = Sql.CreateCommand(cn, "update " + SqlTable + " set date = @pDate where id = @pId");
            cmd.AddParameter("@pId"   , Id);
            cmd.AddParameter("@pDate" , date);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Removes every row of the card, so its balance starts again from nothing; the current
        /// state is written to the log first so the old balance can still be traced.
        /// </summary>
        public static void ReInitialise(string number) {
            var giftInfo = GetGiftCardInfo(number);
            // An unknown card number has no rows, so there is nothing to delete or log.
            if (giftInfo == null)
                return;

            Pos.LogFile.LogJson("giftCard", giftInfo);
            
            using var cn = Sql.GetConnection();
            try {
                var cmd = new SqlCommand("delete from " + SqlTable + " where Number = @pNumber ", cn);
                cmd.Parameters.Add("@pNumber", System.Data.SqlDbType.VarChar).Value = number;
                cmd.ExecuteNonQuery();
                // Besides the row delete, the card number is also recorded as a deleted object of
                // type Gift.
                Deleted<GiftTransaction>.DeleteObject(0, ObjectType.Gift, number, Oblelor.GlobalDb.DefaultNotNull, null);
            } catch (Exception ex) {
                ExceptionLog.Log("Error in " + SqlTable + " transaction save for number " + number + ".", ex);
                throw;
            }
        }

        /// <summary>
        /// Both date bounds are exclusive. The where text is appended as raw SQL after the date
        /// filter, so it must start with "and" and may refer to the joined pos table.
        /// </summary>
        public static List<GiftTransaction> Find(DateTime from, DateTime to, string where) {
            var list = new List<GiftTransaction>();
            using (var cn = Sql.GetConnection()) {

                var cmd = new SqlCommand("select Gift.* from Gift (nolock) inner join pos on pos.id = gift.idpos " +
                                         "where date > @pDateFrom and date < @pDateTo " + where, cn);
                cmd.Parameters.Add("@pDateFrom", System.Data.SqlDbType.DateTime).Value = from;
                cmd.Parameters.Add("@pDateTo"  , System.Data.SqlDbType.DateTime).Value = to;

                var dr = cmd.ExecuteReader();
                while (dr.Read()) {
                    var t = new GiftTransaction();
                    t.Hydrate(dr);

                    list.Add(t);
                }

            }
            return list;
        }

        public static List<GiftTransaction> FindActiveCards() {
            var list = new List<GiftTransaction>();
            using (var cn = Sql.GetConnection()) {

                var cmd = new SqlCommand("select * from Gift (nolock) " + SqlConditionActiveCards, cn);

                var dr = cmd.ExecuteReader();
                while (dr.Read()) {
                    var t = new GiftTransaction();
                    t.Hydrate(dr);

                    list.Add(t);
                }
            }
            return list;
        }

        public static decimal GetTotalActiveCards() {
            using var cn = Sql.GetConnection();
         return Sql.DbNullToDecimal(new SqlCommand("select sum(amount) from Gift (nolock) " + SqlConditionActiveCards, cn).ExecuteScalar());
        }

        /// <summary>
        /// A card counts as active only when none of its rows is outside its validity window; one
        /// row not yet valid or already expired excludes every row of that number. A null ValidFrom
        /// or ValidTo sets no limit on that side.
        /// </summary>
        static string SqlConditionActiveCards => "where number not in (select number from Gift where (ValidFrom is not null and ValidFrom > getDate()) or (ValidTo is not null and validTo < getDate()))";

        /// <summary>
        /// Returns null for an unknown card. Amount and Balance are both the sum of all rows, e.g.
        /// 50 loaded then -20 spent gives 30; validity and purchase date come from the earliest
        /// row.
        /// </summary>
        public static Oblelor.GiftCardInfo GetGiftCardInfo(string cardNumber) {
            var cards = Find(cardNumber);
            if (cards.Count == 0)
                return null;

            var cardInfo = new Oblelor.GiftCardInfo {
                Amount = cards.Sum(t => t.Amount)
            };


            var card = cards.First();
            cardInfo.Number      = card.Number;
            cardInfo.ValidFrom   = card.ValidFrom;
            cardInfo.ValidTo     = card.ValidTo;
            cardInfo.Balance     = cards.Sum(t => t.Amount);
            cardInfo.DatePurchase = card.Date;

            return cardInfo;
        }
    }
}
