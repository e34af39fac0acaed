using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;


using Pos.Shared;
using WebSocketSharp.Server;

using Newtonsoft.Json;

using WebSite.Counter;

namespace WebSite
{
    /// <summary>
    /// Base for counters stored as JSON in Counters, with daily values in CounterValues. Value
    /// holds only the amount accumulated since ValueLastModifyDate; HistoricalValue is added on top
    /// when broadcasting.
    /// </summary>
    public abstract class CounterBase
    {
        protected DateTime    ValueLastModifyDate = DateTime.Today;
        public const string   SqlTable            = "Counters";
        public const string   SqlTableValue       = "CounterValues";
        public int          Id;
        public Permission   Permission;
        public string       Title;
        public DateTime?    HistoricalSince;
        public bool         ValuePerStore;
        public decimal      HistoricalValue;
        protected decimal? Value;

        private static List<CounterBase> _FindAllCache;

        protected abstract void Recalculate();

        public string Type
        {
            get { return GetType().ToString(); }
        }

        public bool IsPublic
        {
            get { return Permission == Permission.None; }
        }

        /// <summary>
        /// Get the last date we saved a counter value. We don't save it every day but every time we need it.
        /// </summary>
        protected DateTime GetLastCountInDatabase()
        {
            // Returns the date of the most recently inserted row, not the latest date, since rows
            // are ordered by id.
            return Sql.DbNullToDateTime(Sql.ExectScalar($"select top 1 date from {SqlTableValue} where idCounter = {Id} order by id desc"));
        }

        public void IncreaseValue(int increaseBy)
        {
            // GetCurrentValue runs first so a day rollover is flushed to the database before
            // today's increment is applied.
            Value = GetCurrentValue() + increaseBy;
            ValueLastModifyDate = DateTime.Today;

            // Every session on /counter is scanned, and only sessions subscribed to this counter's
            // type name receive the update.
            WebSocketServiceHost host = CommunicationServer.Current.Gethost("/counter");
            if (host == null) return;

            try
            {
                // A failure while sending is logged and stops the remaining sends, but the
                // in-memory increment is kept.
                foreach (IWebSocketSession session in host.Sessions.Sessions)
                {
                    WebsocketCounter wssession = session as WebsocketCounter;
                    if (wssession != null && wssession.countersSubscribed.Contains(Type))
                    {
                        // Example: Value 5 with HistoricalValue 100 sends value 5 and historical
                        // 105.
                        session.Context.WebSocket.Send(JsonConvert.SerializeObject(new { counter = Type, value = Value, historical = Value + HistoricalValue }));
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionLog.Log("Failed to broadcast counter " + Type, ex);
            }
        }

        protected long InsertCounterValue(DateTime date, decimal value, bool deletePreviousNullValue=false)
        {
            long id;
            using (SqlConnection con = Sql.GetConnection())
            using (IDbCommand cmd = Sql.CreateCommand(con, $"insert into {SqlTableValue} (idCounter, date, value) values ({Id}, @pDate, @pValue); select @@identity"))
            {
                Sql.AddParameter(cmd, "@pDate", date);
                Sql.AddParameter(cmd, "@pValue", value);
                id = Sql.DbNullToInt64(cmd.ExecuteScalar());
            }

            // La première fois à subit un offset et il faut le corriger en mettant à 0
            // la première valeur à 0 mais en la gardant à la même date
            if (deletePreviousNullValue)
            {
                // Only zero-valued rows older than the new row are removed, so the new row itself
                // is kept.
                Sql.ExectSql($"delete from {SqlTableValue} where idCounter = {Id} and value = 0 and id < {id}");
            }

            return id;
        }

        public virtual void ProcessTransactionCompleted(Transaction transaction)
        {
        }

        public static List<CounterBase> FindAll()
        {
            // The cached list is shared by all callers until Save clears it, so callers must not
            // modify it.
            if (_FindAllCache != null) return _FindAllCache;

            List<CounterBase> list = new List<CounterBase>();
            using (SqlConnection con = Sql.GetConnection())
            using (IDbCommand cmd = Sql.CreateCommand(con, "select data from Counters"))
            using (IDataReader  dr  = cmd.ExecuteReader())
                while (dr.Read())
                    list.Add(JsonConvert.DeserializeObject<CounterBase>(dr[0] as string, new CounterConverter()));

            return _FindAllCache = list;
        }

        public void Save()
        {
            // A new counter gets an empty row first so it has an id before the data is serialized
            // with that id.
            if (Id == 0)
                Id = Sql.DbNullToInt(Sql.ExectScalar("insert into Counters DEFAULT VALUES; select @@identity"));

            using (SqlConnection con = Sql.GetConnection())
            using (IDbCommand cmd = Sql.CreateCommand(con, $"update {SqlTable} set title = @ptitle, data = @pdata where id = {Id}"))
            {
                Sql.AddParameter(cmd, "@pTitle", Title);
                Sql.AddParameter(cmd, "@pdata", JsonConvert.SerializeObject(this));
                cmd.ExecuteNonQuery();
            }
            // Dropping the cache makes the next FindAll reread every counter, including this one.
            _FindAllCache = null;
        }

        public decimal GetCurrentValue()
        {
            if (Value == null)
            {
                // The null check is repeated inside the lock so concurrent first reads call
                // Recalculate only once.
                lock (SqlTableValue)
                {
                    if (Value == null)
                    {
                        Recalculate();
                        ValueLastModifyDate = DateTime.Today;
                    }
                }
            }
            else if (DateTime.Today != ValueLastModifyDate)
            {
                // Zero totals are not stored, and the date is not advanced either, so the check
                // runs again on the next call.
                if (Value != 0)
                {
                    InsertCounterValue(ValueLastModifyDate, Value.Value);
                    Value = 0;
                    ValueLastModifyDate = DateTime.Today;
                }
            }

            return Value ?? 0;
        }
    }

    /// <summary>
    /// Picks the concrete counter class from the Type value stored in the JSON and then populates
    /// it.
    /// </summary>
    class CounterConverter : Newtonsoft.Json.Converters.CustomCreationConverter<CounterBase>
    {
        public override CounterBase Create(Type objectType)
        {
            // Only the overload that receives the JObject can choose a type, so this one is not
            // supported.
            throw new NotSupportedException();
        }

        public CounterBase Create(Type objectType, Newtonsoft.Json.Linq.JObject jObject)
        {
            string type = (string)jObject.Property("Type");

            // Only CounterNbBulkItem is recognised; any other stored type makes FindAll throw.
            if (type == typeof(CounterNbBulkItem).ToString())
                return new CounterNbBulkItem();

            throw new ApplicationException("The Counter type " + type + " is not supported!");
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var jObject = Newtonsoft.Json.Linq.JObject.Load(reader);
            var target = Create(objectType, jObject);
            serializer.Populate(jObject.CreateReader(), target);
            return target;
        }
    }
}
