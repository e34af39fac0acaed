using Pos.Shared;
using System.Data.SqlClient;
using Oblelor.Com;
using Microsoft.Extensions.Caching.Memory;
using ProtoBuf;

namespace Oblelor.Database.SqlServer
{
    /// <summary>
    /// Uses the base defaults: null-data insert and a data-only update.
    /// </summary>
    public class SqlServerQuickSelectPageBase : SqlServerBaseAccess<Models.QuickSelectPage>
    {
        public SqlServerQuickSelectPageBase(string sqlTable, IDatabase db) : base(ObjectType.QuickSelectPage, sqlTable, db)
        {

        }

    }

    /// <summary>
    /// Quick-select pages need no extra columns, so no overrides are needed.
    /// </summary>
    public class SqlServerQuickSelectPage : DatabaseWithBroadcast<Models.QuickSelectPage>, IDatabaseQuickSelectPage
    {
        public const string SqlTable = "QuickSelectPages";

        public SqlServerQuickSelectPage(IBroadcaster broadcaster, IDatabase db) : base(new SqlServerQuickSelectPageBase(SqlTable, db), broadcaster)
        { 
           
        }
    }


    

}
