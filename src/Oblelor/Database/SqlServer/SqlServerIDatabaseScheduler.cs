using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Oblelor.Database.SqlServer
{
    /// <summary>
    /// Timed job queue kept in the queue table, read in date order.
    /// </summary>
    public class SqlServerIDatabaseScheduler : IDatabaseScheduler
    {
        private const string TableName = "queue";

        public bool Delete(long id)
        {
            bool result;
            using (SqlConnection conn = WebSite.Sql.GetConnection())
            {
                using (SqlCommand cm = new SqlCommand("delete from queue where id = @pId", conn))
                {
                    cm.Parameters.Add("@pId", SqlDbType.BigInt).Value = id;
                    // True only when exactly one row was removed; an unknown id gives false.
                    result = (cm.ExecuteNonQuery() == 1);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns items with a date strictly before the given date, oldest first; an empty list
        /// when none are due.
        /// </summary>
        public List<ScheduleItem> FindUtil(DateTime date)
        {
            List<ScheduleItem> result;
            using (SqlConnection conn = WebSite.Sql.GetConnection())
            {
                Console.WriteLine(" ... loading from database ... ");
                using (IDbCommand cm = WebSite.Sql.CreateCommand(conn, "select * from queue where date < @pUntil order by date"))
                {
                    WebSite.Sql.AddParameter(cm, "@pUntil", date);
                    using (IDataReader dr = cm.ExecuteReader())
                    {
                        List<ScheduleItem> ret = new List<ScheduleItem>();
                        while (dr.Read())
                        {
                            ret.Add(SqlServerIDatabaseScheduler.Hydrate(dr));
                        }
                        result = ret;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Id, Date and name are cast directly and throw if NULL; only data may be NULL.
        /// </summary>
        private static ScheduleItem Hydrate(IDataRecord dr)
        {
            return new ScheduleItem
            {
                Id = (long)dr["Id"],
                Date = (DateTime)dr["Date"],
                Name = (string)dr["name"],
                Data = WebSite.Sql.DbNullToString(dr["data"])
            };
        }

        public long Add(ScheduleItem item)
        {
            // An unset date would make the item look overdue to FindUtil at once, so it is
            // refused.
            if (item.Date == DateTime.MinValue)
            {
                throw new OblelorException("Date not set");
            }
            long result;
            using (SqlConnection conn = WebSite.Sql.GetConnection())
            {
                // @@IDENTITY returns the last identity from any scope, so a trigger inserting
                // elsewhere would change the returned id.
                using (SqlCommand cm = new SqlCommand("insert into queue (date, name, data) values (@pDate, @pname, @pData)\t\r\n\tset @pOUTId = @@IDENTITY", conn))
                {
                    cm.Parameters.Add("@pDate", SqlDbType.DateTime).Value = item.Date;
                    SqlServerIDatabaseScheduler.AddNameParameter(item.Name, cm);
                    cm.Parameters.Add("@pData", SqlDbType.NVarChar).Value = WebSite.Sql.ToDbNull(item.Data, int.MaxValue);
                    cm.Parameters.Add("@pOUTID", SqlDbType.BigInt).Direction = ParameterDirection.Output;
                    cm.ExecuteNonQuery();
                    // The new id is written back onto the item as well as returned.
                    item.Id = (long)cm.Parameters["@pOUTID"].Value;
                    result = item.Id;
                }
            }
            return result;
        }

        private static void AddNameParameter(string name, IDbCommand cm)
        {
            // Names are cut to 50 characters, so two names sharing the first 50 characters count
            // as the same job.
            WebSite.Sql.AddParameter(cm, "@pName", WebSite.Sql.ToString(name, 50));
        }

        /// <summary>
        /// True when at least one queued item has this name.
        /// </summary>
        public bool IsExist(string name)
        {
            return this.GetNext(name) != null;
        }

        public void Delete(string schedulerItemName)
        {
            using (SqlConnection conn = WebSite.Sql.GetConnection())
            {
                // Removes every queued item with the name, not just the next one.
                using (SqlCommand cm = new SqlCommand("delete from queue where name = @pName", conn))
                {
                    SqlServerIDatabaseScheduler.AddNameParameter(schedulerItemName, cm);
                    cm.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns the earliest item for the name, or null when none is queued.
        /// </summary>
        public ScheduleItem GetNext(string schedulerItemName)
        {
            using (SqlConnection conn = WebSite.Sql.GetConnection())
            {
                using (IDbCommand cm = WebSite.Sql.CreateCommand(conn, "select top 1 * from queue where name = @pName order by date"))
                {
                    SqlServerIDatabaseScheduler.AddNameParameter(schedulerItemName, cm);
                    using (IDataReader dr = cm.ExecuteReader())
                    {
                        if (dr.Read())
                        {
                            return SqlServerIDatabaseScheduler.Hydrate(dr);
                        }
                    }
                }
            }
            return null;
        }
    }
}
