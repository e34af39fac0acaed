using Oblelor;
using Oblelor.Database;
using Oblelor.Models;
using ProtoBuf;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Data.SqlClient;
using System.Web;
using System;

namespace Pos.Shared
{
    /// <summary>
    /// A pair of product groups suggested together; the link works both ways.
    /// </summary>
    [DataContract]
    public class ProductFamily : IProtoBufSerializable, ISerialized, IType, IStandardObject
    {
        private IDatabase _db;
        public IDatabase Db
        {
            get => _db ?? GlobalDb.DefaultNotNull;
            set => _db = value;
        }
        [DataMember(Order = 1)]
        public int Id { get; set; }

        public ObjectType ObjType => ObjectType.ProductFamily;

        [DataMember(Order = 3)]
        public ProductPack Source { get; set; }
        [DataMember(Order = 4)]
        public ProductPack Complementary { get; set; }


        public const string SqlTable = "ProductFamilies";
        private const string CachingAllFamilies = "CachingAllFamilies";


        [DataMember(Order = 99)]
        public bool IsDeleted { get; set; }

        /// <summary>
        /// Returns the suggestions for the first product that matches either side, with the
        /// matching side in source; null and a null source when none match.
        /// </summary>
        public ProductPack GetSuggestionsFor(IEnumerable<Product> products, out ProductPack source)
        {
            foreach (Product p in products)
            {
                ProductPack res = GetSuggestionsFor(p, out source);
                if (res != null)
                    return res;
            }

            source = null;
            return null;
        }
        public ProductPack GetSuggestionsFor(Product product)
        {
            return GetSuggestionsFor(product, out _);
        }

        /// <summary>
        /// Source is tested first, so a product matching both sides gets Complementary as its
        /// suggestion. Both packs must be non-null.
        /// </summary>
        public ProductPack GetSuggestionsFor(Product product, out ProductPack source)
        {
            if (Source.IsMatch(product))
            {
                source = Source;
                return Complementary;
            }
            if (Complementary.IsMatch(product))
            {
                source = Complementary;
                return Source;
            }

            source = null;
            return null;
        }


        public byte[] Serialized()
        {
            using (var stream = new MemoryStream())
            {
                Serializer.Serialize(stream, this);
                return stream.ToArray();
            }
        }

        public static ProductFamily Deserialize(byte[] data)
        {
            return Serializer.Deserialize<ProductFamily>(new MemoryStream(data));
        }


        public override string ToString()
        {
            return $"{Source} <-> {Complementary}";
        }

        /// <summary>
        /// A deleted family is removed and not saved. A new one first gets an id from an empty
        /// inserted row, then its serialized data is written into that row.
        /// </summary>
        public void Save()
        {
            if (IsDeleted)
            {
                WebSite.Sql.ExectSql($"delete from {SqlTable} where {"Id"} = {Id}", null, 30);
                WebSite.Deleted<ProductFamily>.DeleteObject(this);
                return;
            }
            // Not super perfeect
            if (Id == 0)
            {
                // @@identity returns the last identity made in the session, which may come from a
                // trigger rather than this insert.
                Id = WebSite.Sql.DbNullToInt(WebSite.Sql.ExectScalar("insert into ProductFamilies (data) values (null); select @@identity;"));
            }

            // Every successful save is broadcast so other servers can pick up the change.
            using (SqlConnection connection = WebSite.Sql.GetConnection())
            using (SqlCommand cmd = new SqlCommand($"update {SqlTable} set data = @pData where {"Id"} = {Id}", connection))
            {
                cmd.Parameters.Add("@pData", System.Data.SqlDbType.VarBinary).Value = Serialized();
                cmd.ExecuteNonQuery();
            }

            WebSite.CommunicationServer.Current.Broadcast(this);
        }


        /// <summary>
        /// Loads every family and keeps the list cached for 60 seconds; callers share the cached
        /// list, so changing it changes it for everyone until it expires.
        /// </summary>
        public static List<ProductFamily> FindAll()
        {
            if (HttpRuntime.Cache[CachingAllFamilies] is List<ProductFamily> fromCache) return fromCache;

            List<ProductFamily> res = new List<ProductFamily>();
            using (SqlConnection connection = WebSite.Sql.GetConnection())
            using (SqlCommand cmd = new SqlCommand("select data from ProductFamilies (nolock)", connection))
            using (SqlDataReader reader = cmd.ExecuteReader())
            {
                // Couldn't get many reader work at the syme time
                while (reader.Read())
                {
                    // A row still holding the null placeholder from a save that never finished
                    // yields null here.
                    res.Add(reader[0] is byte[] data ? Deserialize(data) : null);
                }
            }

            HttpRuntime.Cache.Insert(CachingAllFamilies, res, null, DateTime.UtcNow.AddSeconds(60), System.Web.Caching.Cache.NoSlidingExpiration);

            return res;
        }

        public static ProductFamily Select(int id)
        {
            using (SqlConnection connection = WebSite.Sql.GetConnection())
            using (SqlCommand cmd = new SqlCommand($"select data from {SqlTable} where id = {id}", connection))
            using (SqlDataReader reader = cmd.ExecuteReader())
            {
                // Returns null when no row has this id.
                return reader.Read() && reader[0] is byte[] data ? Deserialize(data) : null;
            }
        }
        /// <summary>
        /// True when the two products sit on opposite sides of the family, in either order.
        /// </summary>
        public bool IsMatch(Product product,Product pSuggestion)
        {
            return (Source.IsMatch(product) && Complementary.IsMatch(pSuggestion)) || (Complementary.IsMatch(product) && Source.IsMatch(pSuggestion));
        }
    }

}
