using System.Data.SqlClient;
using WebSite;

namespace Oblelor.Database.SqlServer
{
    /// <summary>
    /// Plain base access for stores with no overrides.
    /// </summary>
    public class SqlServerStoreDatabaseBase : SqlServerBaseAccess<Store>
    {
        public SqlServerStoreDatabaseBase(string sqlTable, IDatabase db) : base(Pos.Shared.ObjectType.Store, sqlTable, db)
        {
        }
    }
}
