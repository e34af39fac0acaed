using System.Data.SqlClient;
using Oblelor.Com;

namespace Oblelor.Database.SqlServer
{
    /// <summary>
    /// Employees currently online, with changes broadcast to connected clients.
    /// </summary>
    public class SqlServerEmployeeOnline : DatabaseWithBroadcast<EmployeeOnline>, IDatabaseEmployeeOnline
    {
        public const string SqlTable = "EmployeeOnline";

        public SqlServerEmployeeOnline(IBroadcaster broadcaster, IDatabase db) : base(new SqlServerEmployeeOnlineBase("EmployeeOnline", db), broadcaster)
        {
        }
    }
}
