using System.Collections.Generic;
using System.Data.SqlClient;
using System.Web;
using Oblelor.Api;

namespace WebSite.Admin.Api
{
    /// <summary>
    /// Returns the name of every database on the server of the current connection. sys.databases
    /// also lists system databases.
    /// </summary>
    public class AdminApiDatabasesList : ApiBaseJson
    {
        public override string HandlerPath => "admin/api/database/list";

        public AdminApiDatabasesList() : base(true)
        {
        }

        public override object _ProcessRequest(HttpContext context)
        {
            var result = new List<string>();

            using (var cn = Sql.GetConnection())
            {
                using (var cmd = new SqlCommand("SELECT name FROM sys.databases", cn))
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            result.Add(reader[0] as string);
                        }
                    }
                }
            }

            return result;
        }
    }

}
