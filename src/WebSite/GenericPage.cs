using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Web;
using System.Web.Routing;

using Oblelor;
using Pos;
using Pos.Shared;

namespace WebSite
{
    /// <summary>
    /// Protobuf field numbers come from the DataMember Order values, so existing numbers must stay
    /// unchanged for stored data to keep deserializing.
    /// </summary>
    [DataContract]
    public class GenericPage : BaseObj, IProtoBufSerializable
    {
        [DataMember(Order = 1)]
        public int                  Id { get; set; }

        [DataMember(Order = 2)]
        public Bilingual            Title;

        [DataMember(Order = 3)]
        public Bilingual            Content;

        [DataMember(Order = 4)]
        public Bilingual            Path;

        [DataMember(Order = 8)]
        public Bilingual            MetaDescription;

        [DataMember(Order = 9)]
        public Bilingual            MetaKeywords;

        /// <summary>
        /// When set, Save archives and deletes the page instead of updating it.
        /// </summary>
        [DataMember(Order = 5)]
        public bool                 Delete;

        [DataMember(Order = 6)]
        public bool                 Visible;

        [DataMember(Order = 99)]
        public bool                 IsDeleted { get; set; }

        [DataMember(Order = 7)]
        public double               DisplayOrder;

        public const string SqlTableName  = "GenericPages";
        public const string PageFilename  = "GenericPage.aspx";

        private static IEnumerable<GenericPage>   _cache;

        public static GenericPage Deserialize(byte[] data)
        {
            return ProtoBuf.Serializer.Deserialize<GenericPage>(new MemoryStream(data));
        }

        public ObjectType   ObjType
        {
            get { return ObjectType.GenericPage; }
        }

        public override string ToString()
        {
            return Title.ToString();
        }

        /// <summary>
        /// Avoid path not starting with / - absolute url forbidden in non-hard redirect, so we don't
        /// want to allow it. This check on link not starting with / won't apply to hard redirects.
        /// </summary>
        private void    MakeSurePathHaveSlashAtStart()
        {
            // Full URLs are left as they are; relative paths get a leading slash, so about becomes
            // /about.
            if (Path.Fr != null && !Path.Fr.IsValidUrl() && !Path.Fr.StartsWith("/"))
                Path.Fr = "/" + Path.Fr;
            if (Path.En != null && !Path.En.IsValidUrl() && !Path.En.StartsWith("/"))
                Path.En = "/" + Path.En;
        }


        public void Save()
        {
            // Routes registered for this page are removed before saving, including ones for a
            // path that changed since load.
            RemovePreviousRouteRegistration();

            if (Id == 0)
                CreateNew();
            else if (Delete)
            {
                // The page is archived before the row is deleted, and it gets no new route
                // registered.
                Deleted<GenericPage>.DeleteObject(this);
                Sql.ExectSql("delete from " + SqlTableName + " where id = " + Id);
                _cache = null;
                return;
            }

            // A blank French title is replaced so the page always has one.
            if (string.IsNullOrWhiteSpace(Title.Fr))
                Title.Fr = "sans titre";

            MakeSurePathHaveSlashAtStart();

            SaveToDatabase();
            RegisterRoute();
            _cache = null;
        }

        private void    CreateNew()
        {
            Id = Sql.DbNullToInt(Sql.ExectScalar("insert into " + SqlTableName + " (data) values (null); select @@identity"));
        }

        private void    SaveToDatabase()
        {
            using (var db = Sql.GetConnection())
            using (var cmd = new System.Data.SqlClient.SqlCommand($"update {SqlTableName} set path = @pPath, data = @pData where id = {Id}", db))
            {
                cmd.Parameters.Add("@pPath", System.Data.SqlDbType.VarChar).Value = Sql.ToDbNull(Path.ToString(), int.MaxValue);
                // The row keeps both the combined path text and the full protobuf blob, and only
                // the blob is read back.
                cmd.Parameters.Add("@pData", System.Data.SqlDbType.VarBinary).Value = Serialized();
                cmd.ExecuteNonQuery();
            }
        }

        private void RemovePreviousRouteRegistration()
        {
            List<RouteBase> toRemove = new List<RouteBase>();

            foreach (var route in System.Web.Routing.RouteTable.Routes)
            {
                if (route is Route)
                {
                    var r = route as Route;
                    // Routes registered for this page id match, whatever path they were registered under.
                    var handler = r.RouteHandler as PageRouteHandler;
                    if (r.Defaults != null && r.Defaults["id"] is int && (int)r.Defaults["id"] == Id
                        && handler != null && handler.VirtualPath != null && handler.VirtualPath.EndsWith("/" + PageFilename))
                        toRemove.Add(route);
                }
            }

            foreach (var re in toRemove)
                System.Web.Routing.RouteTable.Routes.Remove(re);
        }

        public static GenericPage Select(int id)
        {
            using (var db = Sql.GetConnection())
            using (var cmd = new System.Data.SqlClient.SqlCommand($"select data from {SqlTableName} where id = {id}", db))
            using (var dr  = cmd.ExecuteReader())
            {
                if (dr.Read())
                    return Deserialize(dr[0] as byte[]);
            }
            return null;
        }

        public static IEnumerable<GenericPage>  FindAll()
        {
            if (_cache != null)
                return _cache;
            
            var list = new List<GenericPage>();
            using (var db = Sql.GetConnection())
            using (var cmd = new System.Data.SqlClient.SqlCommand("select data from GenericPages where data is not null", db))
            using (var dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                    list.Add(Deserialize(dr[0] as byte[]));
            }

            // Pages are sorted by DisplayOrder when enumerated; the query is not materialised.
            var enu = list.OrderBy(l => l.DisplayOrder);
            _cache = enu;
            return enu;
        }

        public void RegisterRoute()
        {
            string path = Path.Fr;
            // The root "/" and full URLs get no route.
            if (!string.IsNullOrWhiteSpace(path) && path.Length > 1 && !path.IsValidUrl())
            {
                var previous = RouteTable.Routes[path];
                if (previous != null)
                    RouteTable.Routes.Remove(previous);

                // The route name is the raw path and the pattern is the path without its leading
                // slash plus a catch-all. Example: /promo maps promo/{*catchall}.
                System.Web.Routing.RouteTable.Routes.MapPageRoute(path, UrlToRoute(path), "~/fr/" + PageFilename, false, new System.Web.Routing.RouteValueDictionary { { "id", Id }, { "lang", "fr" } });
            }

            path = Path.En;
            // The English route is skipped when it matches the French path, so the same route name
            // is never registered twice.
            if (!string.IsNullOrWhiteSpace(path) && path != Path.Fr && path.Length > 1 && !path.IsValidUrl())
            {
                var previous = RouteTable.Routes[path];
                if (previous != null)
                    RouteTable.Routes.Remove(previous);

                System.Web.Routing.RouteTable.Routes.MapPageRoute(path, UrlToRoute(path), "~/en/" + PageFilename, false, new System.Web.Routing.RouteValueDictionary { { "id", Id }, { "lang", "en" } });
            }
        }

        private string UrlToRoute(string path)
        {
            return path.TrimStart('/') + "/{*catchall}";
        }

        public GenericPageData      ToApiResult()
        {
            return new GenericPageData
            {
                Id      = Id,
                Title   = Title.Text,
                Url     = Path.Text,
            };
        }

        public class GenericPageData
        {
            public int      Id;
            public string   Title;
            public string   Url;
        }
    }
}
