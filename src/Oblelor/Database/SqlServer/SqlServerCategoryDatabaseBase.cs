using Oblelor.Database.SqlServer;
using Pos.Shared;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using WebSite;

namespace Oblelor.Database.SqlServer
{
    /// <summary>
    /// Persists categories through the shared base access, overriding only the update so the type,
    /// parent, name and email columns stay in step with the serialized data.
    /// </summary>
    public class SqlServerCategoryDatabaseBase : SqlServerBaseAccess<Pos.Shared.Category>
    {
        public SqlServerCategoryDatabaseBase(string tableName, IDatabase db) : base(Pos.Shared.ObjectType.Category, tableName, db)
        {
        }

        protected override void InternalUpdate(Pos.Shared.Category element)
        {
            using (SqlConnection conn = WebSite.Sql.GetConnection())
            {
                // The parameter is declared as @pId but referenced as @pid; SQL Server parameter
                // names are case-insensitive, so both match.
                using (SqlCommand cm = new SqlCommand("update " + this.SqlTable + " set data = @pData, type = @pType, idParent = @pIdParent, Name = @pName, Email = @pEmail where id = @pid", conn))
                {
                    cm.Parameters.Add("@pData", System.Data.SqlDbType.VarBinary).Value = element.Serialized();
                    cm.Parameters.Add("@pType", System.Data.SqlDbType.Int).Value = (int)element.Type;
                    cm.Parameters.Add("@pIdParent", System.Data.SqlDbType.Int).Value = element.IdParent;
                    cm.Parameters.Add("@pId", System.Data.SqlDbType.Int).Value = element.Id;
                    // The title is cut to 255 characters to fit the column; a null title is stored
                    // as NULL.
                    cm.Parameters.Add("@pName", System.Data.SqlDbType.NVarChar, 255).Value = WebSite.Sql.ToDbNull(element.Title, 255);
                    bool clearEmail = false;
                    // A customer category with at least one distributor gets a NULL email column,
                    // so FindByEmail never returns it.
                    if (element.Type == CategoryType.Customer)
                    {
                        List<int> idDistributors = element.IdDistributors;
                        clearEmail = idDistributors != null && idDistributors.Count > 0;
                    }
                    if (clearEmail)
                    {
                        cm.Parameters.Add("@pEmail", System.Data.SqlDbType.VarChar, 100).Value = DBNull.Value;
                    }
                    else
                    {
                        // Only the first address of a possibly multi-address field is stored,
                        // truncated to 100 characters.
                        IEnumerable<string> emails = WebSite.SendEmail.SplitEmails(element.Email);
                        cm.Parameters.Add("@pEmail", System.Data.SqlDbType.VarChar, 100).Value = WebSite.Sql.ToDbNull(emails == null ? null : emails.FirstOrDefault<string>(), 100);
                    }
                    cm.ExecuteNonQuery();
                }
            }
        }
    }
}
