using Oblelor;
using Oblelor.Models;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using WebSite;

namespace Pos.Shared
{
    /// <summary>
    /// Settings carried to the tills over protobuf. Id is not a DataMember, so it never crosses the
    /// wire.
    /// </summary>
    [DataContract]
    public class SettingData : BaseObj, ISerialized, IStandardObject
    {
        [DataMember(Order = 1)]
        public string Key;
        [DataMember(Order = 2)]
        public string Value;
        [DataMember(Order = 100)]
        public bool IsDeleted { get; set; }

        public int Id { get; set; }

        public static SettingData Deserialize(byte[] data)
        {
            // The stream holds the whole buffer, so data must be a complete SettingData message.
            // Null data throws.
            return Serializer.Deserialize<SettingData>(new System.IO.MemoryStream(data));
        }

        public ObjectType ObjType
        {
            get { return ObjectType.Settings; }
        }

        public static SettingData Select(int id)
        {
            using (System.Data.SqlClient.SqlConnection con = WebSite.Sql.GetConnection(null))
            {
                // Parameter names in SQL Server are case-insensitive, so @pid here matches @pId
                // below.
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand("select * from settings (nolock) where id = @pid", con);
                cmd.Parameters.Add("@pId", System.Data.SqlDbType.Int).Value = id;
                using (System.Data.SqlClient.SqlDataReader dr = cmd.ExecuteReader())
                {
                    // Only the first row is read. If no row matches, the result is null.
                    if (dr.Read())
                        return new SettingData { Id = WebSite.Sql.DbNullToInt(dr["id"]), Key = WebSite.Sql.DbNullToString(dr["key"]), Value = WebSite.Sql.DbNullToString(dr["value"]) };
                    return null;
                }
            }
        }

        /// <summary>
        /// Keys starting with an underscore stay on the server. Every other current setting is sent
        /// to the tills.
        /// </summary>
        public static IEnumerable<SettingData> FindAllSendToPos()
        {
            var res = new List<SettingData>();
            var settings = Settings.Current.AllSettings;
            foreach (var key in settings.Keys)
            {
                // StartsWith without a culture argument uses culture-sensitive comparison.
                if (!key.StartsWith("_"))
                {
                    res.Add(new SettingData() { Key = key,Value=settings[key] });
                }
            }
            return res;
        }
    }
}
