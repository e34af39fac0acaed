using Pos.Shared;
using ProtoBuf;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WebSite.Pages
{
    /// <summary>
    /// Stored as one protobuf blob per row; the DataMember Order values are the wire field numbers,
    /// so existing ones must not change.
    /// </summary>
    [DataContract]
    public class Portfolio
    {
        public const string SqlTableName = "Portfolio";
        [DataMember(Order = 1)]
        public int Id;
        [DataMember(Order = 2)]
        public Bilingual Title;
        [DataMember(Order = 3)]
        public Bilingual Description;
        [DataMember(Order = 4)]
        public string UrlImage;
        [DataMember(Order = 6, EmitDefaultValue = false)]
        public List<PortfolioProject> Projects;
        [DataMember(Order = 7)]
        public int ProjectDefault;

        /// <summary>
        /// Project URLs are rebuilt from list position each time the object is serialized, so
        /// reordering projects changes their URLs.
        /// </summary>
        [OnSerializing]
        internal void OnSerializingMethod(StreamingContext context)
        {
            int index = 0;
            if (Projects != null)
            {
                foreach (var p in Projects)
                {
                    p.Url = GetUrl(p, index++);
                }
            }
        }

        public string GetUrl(PortfolioProject project, int index)
        {
            // Uses the current translation language and needs a non-null project title.
            return $"/{Translation.Lang}/Portfolio/{Id}/{index}/{project.Title.Text.CleanString()}";
        }

        private byte[] Serialized()
        {
            using (var stream = new System.IO.MemoryStream())
            {
                Serializer.Serialize(stream, this);
                return stream.ToArray();
            }
        }

        public static Portfolio Deserialize(byte[] data)
        {
            // A null blob gives null rather than an empty portfolio.
            if (data == null)
                return null;

            using (var stream = new System.IO.MemoryStream(data))
            {
                return Serializer.Deserialize<Portfolio>(stream);
            }
        }

        public void Save()
        {
            // A new portfolio first gets an empty row to obtain its identity, and the update below
            // then fills it.
            if (this.Id == 0)
            {
                this.Id = Sql.DbNullToInt(Sql.ExectScalar("insert into Portfolio (data) values (null); select @@identity"));
            }

            using (var conn = Sql.GetConnection())
            {
                using (var cmd = new System.Data.SqlClient.SqlCommand($"update {SqlTableName} set title = @pTitle, data = @pdata where id = {Id}", conn))
                {
                    // Only the French title goes in the title column, cut to 100 characters to fit
                    // the parameter size.
                    cmd.Parameters.Add("@pTitle", System.Data.SqlDbType.NVarChar, 100).Value = Sql.ToString(Title.Fr, 100);
                    cmd.Parameters.Add("@pData", System.Data.SqlDbType.VarBinary).Value = Serialized();
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public static Portfolio Select(int id)
        {
            if (id == 0)
                return null;

            return Deserialize((byte[])Sql.ExectScalar($"select data from {SqlTableName} where id = {id}"));
        }

        public static List<Portfolio> Find()
        {
            using (var conn = Sql.GetConnection())
            {
                using (var cmd = new System.Data.SqlClient.SqlCommand("select data from Portfolio", conn))
                {
                    using (var dr = cmd.ExecuteReader())
                    {
                        var result = new List<Portfolio>();
                        while (dr.Read())
                        {
                            result.Add(Deserialize(dr[0] as byte[]));
                        }
                        return result;
                    }
                }
            }
        }

        public void Delete()
        {
            // Registers the object with the deleted-object store before the row itself is removed.
            Deleted<Portfolio>.DeleteObject(Id, ObjectType.Other, this);
            Sql.ExectSql($"delete from {SqlTableName} where id = {Id}");
        }
    }

    /// <summary>
    /// Fields 1, 2 and 5 are unused, and Url has no DataMember, so it is never in the blob; it is
    /// only filled in during serialization.
    /// </summary>
    [DataContract]
    public class PortfolioProject
    {
        [DataMember(Order = 3)]
        public Bilingual Title;
        [DataMember(Order = 4)]
        public Bilingual Description;
        [DataMember(Order = 6)]
        public List<string> UrlImages;
        [DataMember(Order = 7)]
        public int PhotoDefault;
        [Newtonsoft.Json.JsonProperty]
        public string Url;
    }
}
