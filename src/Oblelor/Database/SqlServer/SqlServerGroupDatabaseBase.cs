using System.Data.SqlClient;
using Pos.Shared;
using WebSite;

namespace Oblelor.Database.SqlServer
{
    /// <summary>
    /// Plain base access for groups with no overrides.
    /// </summary>
    public class SqlServerGroupDatabaseBase : SqlServerBaseAccess<Group>
    {
        public SqlServerGroupDatabaseBase(string sqlTable, IDatabase db) : base( ObjectType.Group, sqlTable, db)
        {
        }
    }
}
