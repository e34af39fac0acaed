/*
 * Records customer credit entries in the credit table and keeps each cached customer's Credit
 * balance equal to the sum of that customer's entries. Save, DeleteByTransaction and
 * DeleteByCustomer write to the table and then call UpdateCustomerObject, which re-sums the
 * balance and saves the customer only when it changed. The finders turn rows into objects through
 * Hydrate, and FindByDate also fills in customer names from the global customer store.
 * RecalculateAll checks every customer's stored balance against totals built from all rows, then
 * corrects and reports each mismatch.
 */
using Oblelor;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Runtime.Serialization;
using WebSite;

namespace Pos.Shared
{
    [DataContract]
    public class Credit: RpcRequestOverWebSocket
    {
        public const string TableName = "credit";

        [DataMember(Order = 1)] public int Id { get; set; }
        [DataMember(Order = 2)] public int IdCustomer { get; set; }
        [DataMember(Order = 3)] public DateTime Date { get; set; }
        [DataMember(Order = 4)] public int IdTransaction { get; set; }
        [DataMember(Order = 5)] public string Employee { get; set; }
        [DataMember(Order = 6)] public decimal Amount { get; set; }
        public override ObjectType ObjType => ObjectType.Credit;

        [DataMember] public string WebUrl { get; set; }

        [DataMember(EmitDefaultValue = false)] public string Customer { get; private set; }

        public void Save(SqlConnection cn = null, SqlTransaction trans = null)
        {
	        // When cn is null a connection is opened here and disposed at the end of the block;
	        // otherwise connection stays null, the caller's cn and trans are used, and the caller
	        // keeps ownership of them.
	        using (SqlConnection connection = cn == null ? Sql.GetConnection() : null)
	        using (SqlCommand command = new SqlCommand("insert into credit (IdCustomer, IdTransaction, Employee, Amount) values\r\n" +
			"(@pIdCustomer, @pIdTransaction, @pEmployee, @pAmount)", connection ?? cn, trans))
			{
				// Id and Date are not written by this insert.
				command.Parameters.Add("@pIdCustomer", System.Data.SqlDbType.Int).Value = IdCustomer;
				command.Parameters.Add("@pIdTransaction", System.Data.SqlDbType.Int).Value = IdTransaction;
				command.Parameters.Add("@pEmployee", System.Data.SqlDbType.NVarChar, 50).Value = Sql.ToString(Employee, 50);
				command.Parameters.Add("@pAmount", System.Data.SqlDbType.Decimal).Value = Amount;
				command.ExecuteNonQuery();
			}

            // The balance is re-read through GetBalanceOfCustomer on its own connection, outside
            // trans.
            UpdateCustomerObject(IdCustomer);
        }

		/// <summary>
		/// Updates only the date of the row matching Id, so Id must already be set, for example by
		/// Hydrate, because Save does not assign it; the customer balance is not refreshed.
		/// </summary>
		public void SaveDate(DateTime date)
		{
            using (var connection = Sql.GetConnection())
            using (var command = Sql.CreateCommand(connection, "update credit set date = @pDate where id = @pId"))
            {
                Sql.AddParameter(command, "@pId", Id);
                Sql.AddParameter(command, "@pDate", date);
                command.ExecuteNonQuery();
            }
		}

		public static decimal GetBalanceOfCustomer(int idCustomer)
        {
            // Customer id 0 is treated as no customer and gives 0 without a query.
            if (idCustomer == 0)
                return 0;
	        using (SqlConnection connection = Sql.GetConnection())
	        using (SqlCommand command = new SqlCommand("select sum(Amount) from credit (nolock) where IdCustomer = @pIdCustomer", connection))
	        {
		        command.Parameters.Add("@pIdCustomer", System.Data.SqlDbType.Int).Value = idCustomer;
		        // SUM over no rows returns NULL, which DbNullToDecimal converts.
		        return Sql.DbNullToDecimal(command.ExecuteScalar());
	        }
        }

        public static List<Credit> FindAll()
        {
            var list = new List<Credit>();
	        using (SqlConnection connection = Sql.GetConnection())
	        using (SqlCommand command = new SqlCommand("select * from credit (nolock) order by id", connection))
			using (SqlDataReader dr = command.ExecuteReader())
			{
				while (dr.Read())
					list.Add(Hydrate(dr));
				return list;
			}
        }

        public static decimal FindTotal()
        {
	        using (SqlConnection connection = Sql.GetConnection())
	        using (SqlCommand command = new SqlCommand("select sum(Amount) from credit (nolock)", connection))
	        {
		        return Sql.DbNullToDecimal(command.ExecuteScalar());
	        }
        }

        public static List<Credit> FindByCustomer(int idCustomer)
        {
            var list = new List<Credit>();
	        using (SqlConnection connection = Sql.GetConnection())
	        using (SqlCommand command = new SqlCommand($"select * from {TableName} (nolock) where {nameof(IdCustomer)} = {idCustomer} order by id", connection))
			using (SqlDataReader dr = command.ExecuteReader())
			{
				while (dr.Read())
					list.Add(Hydrate(dr));
				return list;
			}
        }

        public static List<Credit> FindByDate(DateTime from, DateTime to)
        {
            var list = new List<Credit>();
            using (var cn = Sql.GetConnection())
            using (var cmd = new SqlCommand("select * from credit (nolock) where Date > @pFrom and Date < @pTo order by id", cn))
            {
                // Both bounds are converted to UTC before the comparison, and both are exclusive,
                // so rows dated exactly at from or to are left out.
                cmd.Parameters.Add("@pFrom", System.Data.SqlDbType.DateTime).Value = from.ToUniversalTime();
                cmd.Parameters.Add("@pTo", System.Data.SqlDbType.DateTime).Value = to.ToUniversalTime();
                using (var dr = cmd.ExecuteReader())
                {
                    // The customer store is fetched once before the loop; rows whose customer is
                    // not found get a null Customer.
                    var db = GlobalDb.DefaultNotNull.Customers;
                    while (dr.Read())
                    {
                        var o = Hydrate(dr);
						o.Customer = db.Get(o.IdCustomer)?.Name;
                        list.Add(o);
                    }
                    return list;
                }
            }
        }

		public static void DeleteByTransaction(int id, int idCustomer, SqlConnection cn = null, SqlTransaction trans = null)
        {
	        using (SqlConnection connection = cn == null ? Sql.GetConnection() : null)
	        using (SqlCommand command = new SqlCommand($"delete from {TableName} where {nameof(IdTransaction)} = {id}", connection ?? cn, trans))
			{
				// id is a transaction id, and the balance is refreshed only when at least one row
				// was deleted.
				if (command.ExecuteNonQuery() > 0)
					UpdateCustomerObject(idCustomer);
			}
        }

		public static void DeleteByCustomer(int idCustomer)
		{
			using (SqlConnection connection = Sql.GetConnection())
			using (SqlCommand command = new SqlCommand($"delete from {TableName} where {nameof(IdCustomer)} = {idCustomer}", connection))
			{
				command.ExecuteNonQuery();
                // The balance is refreshed even when no rows were deleted; the save then happens
                // only if the stored value differs from the new sum.
                UpdateCustomerObject(idCustomer);
			}
		}

        static void UpdateCustomerObject(int idCustomer)
        {
            // Same guard as GetBalanceOfCustomer: 0 means no customer, so there is nothing to
            // update.
            if (idCustomer == 0)
                return;

            var customer = GlobalDb.DefaultNotNull.Customers.Get(idCustomer);
            if (customer == null)
                return;

			var cur = customer.Credit;
			customer.Credit = GetBalanceOfCustomer(idCustomer);
			// For example, a stored balance of 20 and a new sum of 15 triggers a save, while an
			// equal sum skips the write.
			if (customer.Credit != cur)
				customer.Save();
		}

        /// <summary>
        /// Id and IdCustomer are cast directly, so a NULL in either column throws; the other
        /// columns go through the DbNull helpers.
        /// </summary>
        static Credit Hydrate(SqlDataReader dr)
        {
            var o = new Credit();
            o.Id = (int)dr["Id"];
            o.IdCustomer = (int)dr["IdCustomer"];
            o.Amount = Sql.DbNullToDecimal(dr["Amount"]);
            o.Date = Sql.DbNullToDateTime(dr["Date"]);
            o.Amount = Sql.DbNullToDecimal(dr["Amount"]);
            o.Employee = Sql.DbNullToString(dr["Employee"]);
            o.IdTransaction = Sql.DbNullToInt(dr["IdTransaction"]);
            return o;
        }

        public static void RecalculateAll()
        {
	        // Maps each IdCustomer to the amounts from every credit row, combined by
	        // AddToDictionary.
	        var m = new Dictionary<int, decimal>();
            foreach (var o in Credit.FindAll())
				m.AddToDictionary(o.IdCustomer, o.Amount);

			int count = 0;
			foreach (var o in GlobalDb.DefaultNotNull.Customers.Find())
            {
                decimal value;
                // A customer with no credit rows is not in m, so value stays 0; a stored balance
                // of 12.50 with no rows is reset to 0 and reported.
                m.TryGetValue(o.Id, out value);
                if (o.Credit != value)
                {
                    var msg = $"Balance de crédit incorrect pour {o}. {o.Credit} => {value}";
			        WebSite.UserMessage.AddMessage(MsgCategory.Warning, msg);
			        Pos.LogFile.Log("credit-recount", msg, true, true);
			        o.Credit = value;
			        o.Save();

					count++;
				}
            }

			// The all-ok message appears only when no customer balance had to be changed.
			if (count == 0)
				WebSite.UserMessage.AddMessage(MsgCategory.Warning, "Tous les notes de crédit sont ok");

		}
    }
}
