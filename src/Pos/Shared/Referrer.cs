using Oblelor;
using Oblelor.Models;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.Serialization;
using System.Web;
using WebSite;

namespace Pos.Shared
{
    /// <summary>
    /// Persisted in the referrers table; DataMember orders are the protobuf wire tags, so changing
    /// them breaks previously serialized data.
    /// </summary>
    [DataContract()]
    public class Referrer : BaseObj, IProtoBufSerializable, IStandardObject
    {
        public ObjectType ObjType => ObjectType.Referrer;

        [DataMember(Order = 1)] public int Id { get; set; }
        [DataMember(Order = 2)] public string Code { get; set; }
        [DataMember(Order = 3)] public string Name { get; set; }
        [DataMember(Order = 4)] public DateTime DateSince { get; set; }
        [DataMember(Order = 99)] public bool IsDeleted { get; set; }

        /// <summary>
        /// Throws if data is null; an empty array yields a Referrer with default values.
        /// </summary>
        public static Referrer Deserialize(byte[] data) => Serializer.Deserialize<Referrer>(new MemoryStream(data));

        public string IdEncrypted => Oblelor.Security.Encryption.Encrypt(Id.ToString());
        public string IdEncryptedEncoding => HttpUtility.UrlEncode(IdEncrypted);

        /// <summary>
        /// Two-step save: a new referrer is first inserted with empty code and name to obtain its
        /// identity, then updated like any existing row. The two steps run on separate connections
        /// without a transaction, so a failure in between leaves a blank row.
        /// </summary>
        public void Save()
        {
            if (Id == 0)
            {
                using (var con = Sql.GetConnection())
                {
                    var cmd = new SqlCommand($"insert into referrers (code, name) " +
                        " values ('', ''); select @@identity", con);
                    // @@identity returns the last identity in the session, including one from a
                    // trigger, not necessarily the referrers row.
                    Id = Sql.DbNullToInt(cmd.ExecuteScalar());
                }
            }

            using (var con = Sql.GetConnection())
            {
                // SQL Server parameter names are matched case-insensitively by default, so @pname
                // and @pCode bind to the differently cased names added below.
                var cmd = new SqlCommand("update referrers set code = @pCode, name = @pname where id = @pid", con);
                cmd.Parameters.Add("@pCode", System.Data.SqlDbType.NVarChar).Value = Code.ToString(int.MaxValue);
                cmd.Parameters.Add("@pName", System.Data.SqlDbType.NVarChar).Value = Name.ToString(int.MaxValue);
                cmd.Parameters.Add("@pId", System.Data.SqlDbType.Int).Value = Id;
                cmd.ExecuteNonQuery();
            }

            // Other connected clients receive the saved state only after both database steps
            // succeed.
            CommunicationServer.Current.Broadcast(this);
        }

        public static Referrer Select(int id)
        {
            using (var con = Sql.GetConnection())
            {
                var cmd = new SqlCommand("select * from referrers (nolock) where Id = @pId", con);
                cmd.Parameters.Add("@pId", System.Data.SqlDbType.Int).Value = id;
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        Referrer r = new Referrer();
                        r.Hydrate(dr);
                        return r;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first matching row only; codes are not checked for uniqueness here, and new
        /// referrers are inserted with an empty code.
        /// </summary>
        public static Referrer Select(string code)
        {
            using (var con = Sql.GetConnection())
            {
                var cmd = new SqlCommand("select * from referrers (nolock) where code = @pcode", con);
                cmd.Parameters.Add("@pCode", System.Data.SqlDbType.NVarChar).Value = code;
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        Referrer r = new Referrer();
                        r.Hydrate(dr);
                        return r;
                    }
                }
            }
            return null;
        }

        public static List<Referrer> FindAll()
        {
            var result = new List<Referrer>();
            using (var con = Sql.GetConnection())
            {
                var cmd = new SqlCommand($"select * from referrers (nolock)", con);
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        Referrer pr = new Referrer();
                        pr.Hydrate(dr);
                        result.Add(pr);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Column lookups are by name, so the select * queries must keep returning Id, code, name
        /// and DateSince.
        /// </summary>
        private void Hydrate(SqlDataReader dr)
        {
            Id = Sql.DbNullToInt(dr["Id"]);
            Code = Sql.DbNullToString(dr["code"]);
            Name = Sql.DbNullToString(dr["name"]);
            DateSince = Sql.DbNullToDateTime(dr["DateSince"]);
        }

        /// <summary>
        /// Removes the row first, then hands the object to Deleted&lt;Referrer&gt;.
        /// </summary>
        public void Delete()
        {
            Sql.ExectSql($"delete from referrers where id = {Id}", null, 30);
            Deleted<Referrer>.DeleteObject(this);

        }
    }
}
