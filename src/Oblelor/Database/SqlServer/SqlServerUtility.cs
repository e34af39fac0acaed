using Oblelor.Database;
using Oblelor.Models;
using Oblelor.Modules;
using Microsoft.Extensions.Caching.Memory;
using Pos.Shared;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using ProtoBuf;
using WebSite;

namespace Oblelor.Database.SqlServer
{
    public static class SqlServerUtility
    {
        /// <summary>
        /// Returns default(T), which is null for reference types, when no row has the id.
        /// </summary>
        public static T Get<T>(string sqlTable, int id)
        {
            using (var cn = Sql.GetConnection())
            {
                using (var cmd = new SqlCommand("select top 1 data from " + sqlTable + " (nolock) where id = @pId", cn))
                {
                    cmd.Parameters.Add("@pId", SqlDbType.Int).Value = id;
                    using (var dr = cmd.ExecuteReader())
                    {
                        if (dr.Read())
                            return Deserialize<T>((byte[])dr[0]);
                        return default(T);
                    }
                }
            }
        }
        internal static T Deserialize<T> (byte[] data)
        {
            // The products' store is typed IProduct, which protobuf-net cannot make: their rows hold a Product.
            if (typeof(T) == typeof(IProduct)) return (T)(object)Product.Deserialize(data);
            return Serializer.Deserialize<T>(new MemoryStream(data));
        }

    }

}
