using System.Data;
using System.Data.SqlClient;
using Pos.Shared;

namespace WebSite
{
    /// <summary>
    /// Records each broadcast update in the updates table, so that a till's SyncRequest can read
    /// back, in id order, every object changed since its last sequential id.
    /// </summary>
    public class DatabaseUpdate
    {
        /// <summary>
        /// Inserts the object type and id, and writes the new row id back as the update's
        /// sequential id.
        /// </summary>
        public void UpdateInsert(Update update)
        {
            using (var cn = Sql.GetConnection())
            {
                using (var cmd = new SqlCommand("insert into " + UpdateController.SqlTableName + " (ObjId, ObjType) values (@pObjId, @pObjType); select @@identity", cn))
                {
                    cmd.Parameters.Add("@pObjId", SqlDbType.Int).Value = update.ObjectId;
                    cmd.Parameters.Add("@pObjType", SqlDbType.Int).Value = (int)update.ObjectType;
                    update.SequentialId = Sql.DbNullToInt64(cmd.ExecuteScalar());
                }
            }
        }
    }
}
