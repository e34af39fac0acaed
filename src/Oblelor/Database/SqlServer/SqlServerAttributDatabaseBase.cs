using System.Data.SqlClient;
using WebSite;

namespace Oblelor.Database.SqlServer
{
    /// <summary>
    /// Plain base access for attributes with no overrides.
    /// </summary>
    public class SqlServerAttributDatabaseBase : SqlServerBaseAccess<Attribut>
    {
        public SqlServerAttributDatabaseBase(string sqlTable, IDatabase db) : base(Pos.Shared.ObjectType.Attribut, sqlTable, db)
        {
        }
    }
}
