using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Oblelor.Com;
using Microsoft.Extensions.Caching.Memory;
using Oblelor.Server;
using Oblelor.Database;
using Pos.Shared;
using Oblelor.Database.SqlServer;
using WebSite;

namespace Oblelor.Database.SqlServer
{
    /// <summary>
    /// Also mirrors Username into the Name column so GetByUserName can look it up without
    /// deserializing.
    /// </summary>
    public class SqlServerEmployeeDatabaseBase : SqlServerBaseAccess<Employee>
    {
        public SqlServerEmployeeDatabaseBase(string tableName, IDatabase db) : base(ObjectType.Employee, tableName, db)
        {

        }

        protected override void InternalUpdate(Employee employee)
        {
            using (var cn = Sql.GetConnection())
            {

                using (var cmd = new SqlCommand("update " + SqlTable + " set Name = @pName, Data= @pData where id = @pid", cn))
                {
                    cmd.Parameters.Add("@pData", SqlDbType.VarBinary).Value = employee.Serialized();
                    cmd.Parameters.Add("@pName", SqlDbType.NVarChar).Value = Sql.ToDbNull(employee.Username);
                    cmd.Parameters.Add("@pId", SqlDbType.Int).Value = employee.Id;
                    cmd.ExecuteNonQuery();
                }
            }

        }
    }
    public class SqlServerEmployee : DatabaseWithBroadcast<Employee>, IDatabaseEmployee
    {
        public const string SqlTable = "employees";
        public SqlServerEmployee(IBroadcaster broadcaster, IDatabase db) : base(new SqlServerEmployeeDatabaseBase(SqlTable, db), broadcaster)
        {
            OnInserting += SqlServerEmployee_OnInserting;
        }

        private void SqlServerEmployee_OnInserting(Employee employee)
        {
            employee.DateCreated = DateTime.UtcNow;
        }

        public Employee GetByUserName(string name)
        {
            // A null, empty or whitespace name returns null without querying.
            if (string.IsNullOrWhiteSpace(name))
                return null;
            using (var cn = Sql.GetConnection())
            {
                // If several rows share the name, an arbitrary one is returned, because there is
                // no order by.
                using (var cmd = new SqlCommand("select top 1 data from employees (nolock) where name = @pName", cn))
                {
                    cmd.Parameters.Add("@pName", SqlDbType.NVarChar).Value = name;
                    using (var dr = cmd.ExecuteReader())
                    {
                        return dr.Read() ? Employee.Deserialize((byte[])dr[0]) : null;
                    }
                }
            }
        }

        /// <summary>
        /// Always reads the database, bypassing the cache. With actifOnly, disabled employees are
        /// skipped.
        /// </summary>
        public IReadOnlyList<Employee> Find(bool actifOnly)
        {
            var list = new List<Employee>();
            using (var cn = Sql.GetConnection())
            {
                using (var cmd = Sql.CreateCommand(cn, "select data from employees (nolock)"))
                {
                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            var o = Employee.Deserialize((byte[])dr[0]);
                            if (actifOnly && o.Disabled) continue;
                            list.Add(o);
                        }
                        return list;
                    }
                }
            }
        }
    }
}
