using System;
using System.Collections.Generic;
using Oblelor.Com;
using Pos.Shared;
using System.Data.SqlClient;
using System.Data;
using System.Linq;
using WebSite;

namespace Oblelor.Database.SqlServer
{
    /// <summary>
    /// Punches also keep date, store and employee in their own columns for range queries.
    /// </summary>
    public class SqlServerPunchDatabaseBase : SqlServerBaseAccess<Punch>
    {
        public SqlServerPunchDatabaseBase(string sqlTable, IDatabase db) : base(ObjectType.Punch, sqlTable, db)
        {
            
        }
        protected override string GetInsertQuery(Punch p)
        {
            // idEmployee is set at insert time, presumably because the column does not accept
            // null, unlike the default insert.
            return $"insert into {SqlTable} (idEmployee) values ({p.IdEmployee})";
        }

        protected override void InternalUpdate(Punch punch)
        {
            using (var cn = Sql.GetConnection())
            {
                using (var cmd = new SqlCommand("update " + SqlTable + " set date = @pdate, data = @pdata, idStore = @pIdStore, idemployee = @pIdEmployee where id = @pid", cn))
                {
                    // Only the day part is stored, so range filters work per day. A punch at 23:59
                    // on the 5th gets the date of the 5th.
                    cmd.Parameters.Add("@pDate", SqlDbType.Date).Value = punch.TimePunchInEffective.Date;
                    cmd.Parameters.Add("@pData", SqlDbType.VarBinary).Value = punch.Serialized();
                    cmd.Parameters.Add("@pIdStore", SqlDbType.Int).Value = punch.IdStore;
                    cmd.Parameters.Add("@pIdEmployee", SqlDbType.Int).Value = punch.IdEmployee;
                    cmd.Parameters.Add("@pId", SqlDbType.Int).Value = punch.Id;
                    cmd.ExecuteNonQuery();
                }
            }

        }
    }
    public class SqlServerPunch : DatabaseWithBroadcast<Punch>, IDatabasePunch
    {
        public const string SqlTable = "punchs";
        public SqlServerPunch(IBroadcaster broadcast, IDatabase db) : base(new SqlServerPunchDatabaseBase(SqlTable, db), broadcast)
        {
            
        }

        public List<Punch> FindByEmployee(int idEmployee, DateTime from, DateTime to)
        {
            return _Find(from, to, idEmployee);
        }

        public List<Punch> FindByStores(IEnumerable<int> idStores, DateTime from, DateTime to)
        {
            return _Find(from, to, 0, idStores);
        }
        public List<Punch> FindByDate(DateTime from, DateTime to)
        {
            return _Find(from, to);
        }

        /// <summary>
        /// Returns at most 100000 punches, newest id first. from is inclusive and to is exclusive:
        /// from = 1 May and to = 2 May gives only punches dated 1 May. An idEmployee of 0 means all
        /// employees.
        /// </summary>
        private List<Punch> _Find(DateTime from, DateTime to, int idEmployee = 0, IEnumerable<int> idStores = null)
        {
            var list = new List<Punch>();
            using (var cn = Sql.GetConnection())
            {
                var whereClauses = new List<string>();
                var cmd = new SqlCommand("select top 100000 data from {1} (nolock) where {0} order by id desc", cn);
                whereClauses.Add("date >= @pFrom");
                whereClauses.Add("date < @pTo");
                cmd.Parameters.Add("@pFrom", SqlDbType.Date).Value = from;
                cmd.Parameters.Add("@pTo", SqlDbType.Date).Value = to;
                if (idEmployee != 0)
                {
                    whereClauses.Add("idemployee = @pIdEmployee");
                    cmd.Parameters.Add("@pIdEmployee", SqlDbType.Int).Value = idEmployee;
                }
                if (idStores != null)
                {
                    // An empty idStores matches no store, so an empty list is returned. A null
                    // idStores applies no store filter.
                    var storeIds = idStores.Select(i=>i.ToString()).ToList();
                    if (storeIds.Count == 0)
                        return list;
                    whereClauses.Add("idstore in (" + string.Join(",", storeIds) +")");
                }

                // {0} receives the joined where clauses and {1} the table name.
                cmd.CommandText = String.Format(cmd.CommandText, string.Join(" and ", whereClauses), SqlTable);
                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        list.Add(Punch.Deserialize(dr[0] as byte[]));
                    }

                    return list;
                }
            }
        }
    }
}
