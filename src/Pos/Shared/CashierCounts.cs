using Oblelor;
using Oblelor.Database;
using Oblelor.Models;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using WebSite;

namespace Pos.Shared
{
    /// <summary>
    /// Count of a cash drawer at one point of sale; the row keeps a few columns for querying and
    /// the whole object as a protobuf blob in Data.
    /// </summary>
    [DataContract]
    public class CashierCounts : BaseObj, IProtoBufSerializable, IStandardObject, IComparer<CashierCounts>
    {
        [DataMember(Order = 1)] public int Id { get; set; }
        [DataMember(Order = 2)] public DateTime Date { get; set; }
        [DataMember(Order = 3)] public CashStash Stash { get; set; }
        [DataMember(Order = 4)] public int IdPos { get; set; }
        [DataMember(Order = 5)] public int IdStore { get; set; }
        [DataMember(Order = 6)] public string Note { get; set; }
        [DataMember(Order = 7)] public decimal Depot { get; set; }
        [DataMember(Order = 8)] public decimal Unbalance { get; set; }
        [DataMember(Order = 9)] public decimal AmountCalculated { get; set; }
        [DataMember(Order = 10)] public decimal Sales { get; set; }
        [DataMember(Order = 11)] public decimal PettyCash { get; set; }
        [DataMember(Order = 12)] public string Employe { get; set; }
        [DataMember(Order = 13)] public Dictionary<PaymentMethod, decimal> OtherPaymentsCounted;
        [DataMember(Order = 14)] public bool IsOtherPaymentsReconcile { get; set; }
        [DataMember(Order = 15)] public string Name { get; set; }
        [DataMember(Order = 16)] public Dictionary<PaymentMethod, decimal> OtherPaymentsComputed;
        [DataMember(Order = 17)] public bool SkipCashCounting { get; set; }

        /// <summary>
        /// Not serialized itself: it is the inverse view of SkipCashCounting, which is what the
        /// blob stores and what fills the IsCashReconcile column.
        /// </summary>
        public bool IsCashReconcile { get => !SkipCashCounting; set => SkipCashCounting = !value; }

        [DataMember(Order = 100)] public bool IsDeleted { get; set; }

        /// <summary>
        /// Returns null for a null or empty blob. Date is written as UTC, so its kind is forced to
        /// Utc before converting, otherwise ToLocalTime would treat it as already local.
        /// </summary>
        public static CashierCounts Deserialize(byte[] data)
        {
            if (data == null || data.Length == 0)
                return null;
            var cashierCount = Serializer.Deserialize<CashierCounts>(new MemoryStream(data));
            cashierCount.Date = DateTime.SpecifyKind(cashierCount.Date, DateTimeKind.Utc);
            cashierCount.Date = cashierCount.Date.ToLocalTime();
            return cashierCount;
        }

        public const string SqlTableName = "CashierCounts";

        public ObjectType ObjType => ObjectType.CashierCounts;

        public CashierCounts()
        {
            Stash = new CashStash();
        }
        /// <summary>
        /// Orders counts by database Id, which follows insertion order.
        /// </summary>
        public int Compare(CashierCounts x, CashierCounts y)
        {
            return x.Id.CompareTo(y.Id);
        }

        /// <summary>
        /// Order matters: Insert assigns Id and Date, then Update writes the blob, which must
        /// already contain that Id and Date. The unbalance check runs on every save, including
        /// re-saves of an existing count.
        /// </summary>
        public void Save()
        {
            Insert();
            Update();
			CheckUnBalance();
        }

        /// <summary>
        /// Only for new objects (Id 0); creates the row with the key columns and reads back the
        /// generated Id. Date is stamped here in UTC, so a caller-set Date is overwritten.
        /// </summary>
        void Insert()
        {
            if (Id == 0)
            {
                Date = DateTime.UtcNow;

            	using (SqlConnection connection = Sql.GetConnection())
            	using (SqlCommand command = new SqlCommand("insert into CashierCounts (IdPos, Name, IdStore, Date) \r\n" +
				"values (@pIdPos, @pName, @pIdStore, @pDate); select @@identity", connection))
				{
					command.Parameters.Add("@pIdPos", System.Data.SqlDbType.Int).Value = IdPos;
					command.Parameters.Add("@pName", System.Data.SqlDbType.NVarChar).Value = Sql.ToDbNull(Name);
					command.Parameters.Add("@pIdStore", System.Data.SqlDbType.Int).Value = IdStore;
					command.Parameters.Add("@pDate", System.Data.SqlDbType.DateTime).Value = Date;
					Id = Sql.DbNullToInt(command.ExecuteScalar());
				}
			}
        }

        /// <summary>
        /// Rewrites the total, the serialized object and both reconcile flags on each save; the row
        /// must already exist, so Id must be set.
        /// </summary>
        void Update()
        {
	        using (SqlConnection connection = Sql.GetConnection())
	        using (SqlCommand command = new SqlCommand("update CashierCounts set \r\n" +
			"total = @pTotal, \r\n" +
			"Data = @pData, \r\n" +
			"IsOtherPaymentsReconcile = @pIsOtherPaymentsReconcile,\r\n" +
			"IsCashReconcile = @pIsCashReconcile\r\n" +
			"where Id = @pId", connection))
			{
				command.Parameters.Add("@pTotal", System.Data.SqlDbType.Money).Value = Stash.Total;
				var date = Date;
				Date = Date.ToUniversalTime();
				command.Parameters.Add("@pData", System.Data.SqlDbType.VarBinary).Value = Serialized();
				Date = date;
				command.Parameters.Add("@pIsOtherPaymentsReconcile", System.Data.SqlDbType.Bit).Value = IsOtherPaymentsReconcile;
				command.Parameters.Add("@pIsCashReconcile", System.Data.SqlDbType.Bit).Value = !SkipCashCounting;
				command.Parameters.Add("@pId", System.Data.SqlDbType.Int).Value = Id;
				command.ExecuteNonQuery();
			}
        }

        /// <summary>
        /// Collects every discrepancy into one message and sends at most one email per save. Any
        /// nonzero Unbalance counts, positive or negative.
        /// </summary>
        void CheckUnBalance()
        {
            bool hasError = false;
            var sb = new StringBuilder();

            if (Unbalance != 0)
            {
                sb.AppendLine(string.Format("Error de {0} dans la petite caisse", Unbalance));
                hasError = true;
            }

            // Other payment methods are compared only when the count reconciles them, and only for
            // methods listed in the settings; a method missing from either dictionary counts as 0,
            // so a computed 20.00 against nothing entered is reported.
            if (IsOtherPaymentsReconcile)
            {
				foreach (PaymentMethod pm in Enum.GetValues(typeof(PaymentMethod)))
				{
					if (Settings.Current.PaymentMethodsToCount.Contains(pm))
					{
						var ac = OtherPaymentsComputed?.GetValueOrDefault(pm) ?? 0;  // Actual count
						var ec = OtherPaymentsCounted?.GetValueOrDefault(pm) ?? 0;   // Entered count
						if (ac != ec)
						{
							sb.AppendLine(string.Format("Error de {0}. Valeur compté: {1:C} Valeur calculé: {2:C}", PaymentModeUtil.ToString(pm), ec, ac));
							hasError = true;
						}
					}
				}
			}

			if (hasError)
            {
                sb.AppendLine();
                sb.Append("https://soutien.oblelor.com/portal/fr-ca/kb/oblelor/logiciel/d%C3%A9compte-de-caisse");
                SendEmailAsync(sb.ToString());
            }
        }

		public void Delete()
		{
			WebSite.Sql.ExectSql($"delete from {SqlTableName} where id = {Id}");
		}

		/// <summary>
		/// Runs on a background task so the save never waits for mail; the store setting can
		/// suppress it, and the send error is ignored.
		/// </summary>
		void SendEmailAsync(string msg)
        {
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                var store = Db.Stores.GetNotNull(IdStore);
                if (store.DisableEmailNotificationCashierUnbalance)
                    return;

                string error;
                WebSite.SendEmail.Send(new System.Net.Mail.MailMessage(Settings.Current.Email, store.GetEmailAdmin(),
                    "Caisse ne balance pas. " + Db.Stores.StoreNameOrCompanyName(IdStore), msg)
                    {
                        BodyEncoding = System.Text.Encoding.UTF8
                    }, out error);
            });
        }

        public static CashierCounts FindLastCash(int idStore, string name) => _FindLast(idStore, name, false);
        public static CashierCounts FindLastOtherPayment(int idStore, string name) => _FindLast(idStore, name, true);

        /// <summary>
        /// Latest count for a store, restricted to cash or to other-payment reconciliations; a
        /// blank name matches any cashier. Highest Id wins, not latest Date.
        /// </summary>
        static CashierCounts _FindLast(int idStore, string name, bool otherPaymentsReconcileOnly)
        {
	        using (SqlConnection connection = Sql.GetConnection())
	        using (SqlCommand command = new SqlCommand("select top 1 data from CashierCounts \r\n" +
			"where IdStore = @pIdStore", connection))
			{
				if (otherPaymentsReconcileOnly)
					command.CommandText += " and IsOtherPaymentsReconcile = 1";
				else
					command.CommandText += " and IsCashReconcile = 1";

				if (!String.IsNullOrWhiteSpace(name))
				{
					command.CommandText += " and name = @pName";
					command.Parameters.Add("@pName", System.Data.SqlDbType.NVarChar).Value = name;
				}

				command.CommandText += " order by Id desc";

				command.Parameters.Add("@pIdStore", System.Data.SqlDbType.Int).Value = idStore;

				using (SqlDataReader result = command.ExecuteReader())
				{
					if (result.Read())
						return Deserialize(result[0] as byte[]);
					return null;
				}
			}
        }

        /// <summary>
        /// Both bounds are exclusive and the end is pushed one day past dateTo, so with no dateTo
        /// this returns the day after dateFrom. Rows with an empty blob are skipped.
        /// </summary>
        public static List<CashierCounts> FindByDate(DateTime dateFrom, DateTime? dateTo = null)
        {
            var uDateFrom = dateFrom.ToUniversalTime();
            var uDateTo = (dateTo == null ? uDateFrom : dateTo.Value.ToUniversalTime());
            var cashierCounts = new List<CashierCounts>();

            using (SqlConnection connection = Sql.GetConnection())
            using (SqlCommand command = new SqlCommand("select data from CashierCounts where Date > @pfrom and Date < @pTo order by Id", connection))
            {
                command.Parameters.Add("@pFrom", System.Data.SqlDbType.DateTime).Value = uDateFrom;
                command.Parameters.Add("@pTo", System.Data.SqlDbType.DateTime).Value = uDateTo.AddDays(1);
                using (SqlDataReader dr = command.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        var cashierCount = CashierCounts.Deserialize(dr[0] as byte[]);
                        if (cashierCount != null)
                            cashierCounts.Add(cashierCount);
                    }
                    return cashierCounts;
                }
            }
        }

        /// <summary>
        /// Unlike FindByDate, an empty blob adds a null entry to the list.
        /// </summary>
        public static List<CashierCounts> FindRecent(int count)
        {
            var ss = new List<CashierCounts>();
	        using (SqlConnection connection = Sql.GetConnection())
	        using (SqlCommand command = new SqlCommand($"select top {count} data from {CashierCounts.SqlTableName} order by Id desc", connection))
			using (SqlDataReader rdr = command.ExecuteReader())
			{
				while (rdr.Read())
					ss.Add(CashierCounts.Deserialize(rdr[0] as byte[]));
				return ss;
			}
        }

		public static void DeleteAllFromStore(int idStore)
		{
			WebSite.Sql.ExectSql($"delete from {CashierCounts.SqlTableName} where idstore = {idStore}");
		}
    }
}
