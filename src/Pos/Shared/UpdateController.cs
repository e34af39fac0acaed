/*
 * Reads and trims the updates table, a log of changed objects ordered by a sequential id, so a
 * caller holding an id learns which changes followed or that it must take a full update instead.
 * FindSince returns the rows from that id, FindLastSequentialId reads the newest id, and DeleteOld
 * removes rows more than 250000 ids below it.
 */
using Oblelor;
using Newtonsoft.Json;
using Pos.Shared;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using WebSite;

namespace Pos.Shared
{
    public class UpdateController
    {
        public const int MaxBeforeSendingWholeDatabase = 50000;
        public const string SqlTableName = "updates";
        public static object Lock = new object();

        static void Hydrate(Update update, IDataRecord dr)
        {
            // Id must be a bigint column and ObjId and ObjType int columns, or the casts throw.
            update.SequentialId = (long)dr["Id"];
            update.ObjectId = (int)dr["ObjId"];
            update.ObjectType = (Pos.Shared.ObjectType)(int)dr["ObjType"];
        }

        public static List<Update> FindSince(long from, long to, out bool needFullUpdate)
        {
            // An id of 1 or less always asks for a full update.
            if (from <= 1)
            {
                needFullUpdate = true;
                return null;
            }
            needFullUpdate = false;
            List<Update> updates = new List<Update>();
            using (SqlConnection conn = Sql.GetConnection())
            {
                // A to of 0 means no upper bound.
                SqlCommand cmd = new SqlCommand("select * from updates (nolock) where id >= @pId " + (to == 0 ? string.Empty : "and id <= @pTo") + " order by id", conn);
                cmd.Parameters.Add("@pId", SqlDbType.BigInt).Value = from;
                if (to != 0) cmd.Parameters.Add("@pTo", SqlDbType.BigInt).Value = to;
                SqlDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    Update update = new Update();
                    Hydrate(update, dr);
                    if (updates.Count == 0)
                    {
                        // The first row must be from itself; if it was already deleted, say from
                        // is 100 and the first row is 120, the gap forces a full update.
                        if (update.SequentialId > from)
                        {
                            needFullUpdate = true;
                            return null;
                        }
                    }
                    updates.Add(update);
                    if (update.ObjectType == ObjectType.UpdateMarker)
                    {
                        // An UpdateMarker row ends the read and is returned alone, dropping rows
                        // gathered before it.
                        return new List<Update> { update };
                    }
                }
            }
            return updates;
        }

        public static long FindLastSequentialId()
        {
            return Sql.DbNullToInt64(Sql.ExectScalar("select top 1 id from updates (nolock) order by id desc"));
        }
        
        public static void DeleteOld()
        {
            long lastId = UpdateController.FindLastSequentialId();
            // Keeps the newest 250000 ids: with a last id of 300000, rows below 50000 are deleted;
            // below 250000 the cutoff goes negative.
            long maxId = lastId - 250000;
            LogFile.LogJson("sync", new { Comment = "Cleanup", LastId = lastId, DeletingUpdatesTo = maxId }, true, true);
            Sql.ExectSql($"delete from {SqlTableName} where id < {maxId}", timeout: 30);
        }
    }
}
