using System.Data.SqlClient;
using Oblelor.Com;

namespace Oblelor.Database.SqlServer
{
    /// <summary>
    /// Stores, with changes broadcast to connected clients.
    /// </summary>
    public class SqlServerStore : DatabaseWithBroadcast<Store>, IDatabaseStore
    {
        public const string SqlTable = "Store";

        public SqlServerStore(IBroadcaster broadcaster, IDatabase db) : base(new SqlServerStoreDatabaseBase("Store", db), broadcaster)
        {
        }

        public int Count
        {
            get
            {
                // Loads every store just to count them.
                return base.Find().Count;
            }
        }
    }
}
