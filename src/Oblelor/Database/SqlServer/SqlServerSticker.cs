using System.Data;
using System.Data.SqlClient;
using Oblelor.Com;
using Microsoft.Extensions.Caching.Memory;
using Pos.Shared;
using Oblelor.Server;
using Oblelor.Database;
using Oblelor.Models;
using ProtoBuf;
using WebSite;

namespace Oblelor.Database.SqlServer
{
    public class SqlServerStickerBase : SqlServerBaseAccess<Models.Sticker>
    {
        public SqlServerStickerBase(string tableName, IDatabase db) : base(ObjectType.Sticker, tableName, db)
        {

        }
        /// <summary>
        /// The name column is filled with an empty string at insert, and the real name is written
        /// by InternalUpdate right after.
        /// </summary>
        protected override string GetInsertQuery(Models.Sticker s)
        {
            return "insert into " + SqlTable + " (Name) values ('')";
        }

        protected override void InternalUpdate(Models.Sticker s)
        {
            using (var cn = Sql.GetConnection())
            {
                using (var cmd = new SqlCommand("update " + SqlTable + " set name = @pname, data = @pdata where id = @pId", cn))
                {
                    cmd.Parameters.Add("@pId", SqlDbType.Int).Value = s.Id;
                    cmd.Parameters.Add("@pdata", SqlDbType.VarBinary).Value = s.Serialized();
                    // The name is passed to ToDbNull with 50 to match the column size.
                    cmd.Parameters.Add("@pName", SqlDbType.NVarChar).Value = Sql.ToDbNull(s.Name, 50);
                    cmd.ExecuteNonQuery();
                }
            }

        }
    }
    public class SqlServerSticker : DatabaseWithBroadcast<Models.Sticker>, IDatabaseSticker
    {
        public const string SqlTable = "stickers";

        public SqlServerSticker(IBroadcaster broadcaster, IDatabase db) : base(new SqlServerStickerBase(SqlTable, db), broadcaster)
        {
           
        }
        
    }
}
