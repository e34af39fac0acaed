using System.Data.SqlClient;
using WebSite;

namespace Oblelor.Database.SqlServer
{
    /// <summary>
    /// Plain base access for online employees with no overrides.
    /// </summary>
    public class SqlServerEmployeeOnlineBase : SqlServerBaseAccess<EmployeeOnline>
    {
        public SqlServerEmployeeOnlineBase(string sqlTable, IDatabase db) : base(Pos.Shared.ObjectType.EmployeeOnline, sqlTable, db)
        {
            
        }
    }
}
