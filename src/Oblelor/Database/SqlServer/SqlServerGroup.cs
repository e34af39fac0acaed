using System.Data.SqlClient;
using Oblelor.Com;
using Pos.Shared;

namespace Oblelor.Database.SqlServer
{
    /// <summary>
    /// User groups stored in the Groups table, with changes broadcast to connected clients.
    /// </summary>
    public class SqlServerGroup : DatabaseWithBroadcast<Group>, IDatabaseGroup
    {
        public const string SqlTable = "Groups";
        public SqlServerGroup(IBroadcaster broadcaster, IDatabase db) : base(new SqlServerGroupDatabaseBase("Groups", db), broadcaster)
        {
        }
    }
}
