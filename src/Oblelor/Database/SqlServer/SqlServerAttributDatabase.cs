using System.Data.SqlClient;
using Oblelor.Com;

namespace Oblelor.Database.SqlServer
{
    /// <summary>
    /// Product attributes, with changes broadcast to connected clients.
    /// </summary>
    public class SqlServerAttributDatabase : DatabaseWithBroadcast<Attribut>, IDatabaseAttribut
    {
        public const string SqlTable = "attributs";

        public SqlServerAttributDatabase(IBroadcaster broadcaster, IDatabase db) : base(new SqlServerAttributDatabaseBase("attributs", db), broadcaster)
        {
        }

        public int Count
        {
            get
            {
                // Loads every attribute to count them, so the cost grows with the table.
                return base.Find().Count;
            }
        }
    }
}
