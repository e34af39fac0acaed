using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Web;
using System.Collections;
using System.Net.Mime;

using Pos;
using Pos.Shared;



namespace WebSite
{
    /// <summary>
    /// Maps a path prefix to a redirect target, with a cache ordered longest prefix first.
    /// </summary>
    public class CustomRedirect
    {
        private static IEnumerable<CustomRedirect>  _redirections;
        private static object                   lockLoadingCache = new object();
        private        int                      Id { get; set; }

        public CustomRedirect()
        { }

        public string   Prefix              { get; set; }
        public string   Redirect            { get; set; }

        public void Save()
        {
            Uri uri;
            if (Uri.TryCreate(Prefix, UriKind.Absolute, out uri))
                Prefix = uri.PathAndQuery;
            else if (!Prefix.StartsWith("/"))
                Prefix = "/" + Prefix;

            using (SqlConnection db = Sql.GetConnection())
            {
                SqlCommand  cmd;
                if (Id == 0)
                {
                    cmd = new SqlCommand("insert into redirections (prefix, redirect) values (@pPrefix, @pRedirect); select @@identity", db);
                }
                else
                {
                    cmd = new SqlCommand("update redirections set prefix = @pPrefix, redirect = @pRedirect where id = @pId", db);
                    cmd.Parameters.Add("@pId", SqlDbType.Int).Value = Id;
                }

                cmd.Parameters.Add("@pPrefix", SqlDbType.NVarChar).Value = Prefix;
                cmd.Parameters.Add("@pRedirect", SqlDbType.NVarChar).Value = Redirect;

                if (Id == 0)
                    Id = Sql.DbNullToInt(cmd.ExecuteScalar());
                else
                    cmd.ExecuteNonQuery();
            }

            // Clearing the cache forces the next AllCache to reload from the database.
            _redirections = null;
        }

        public static List<CustomRedirect>  FindAll()
        {
            List<CustomRedirect> list = new List<CustomRedirect>();
            using (SqlConnection db = Sql.GetConnection())
            {
                SqlCommand cmd = new SqlCommand("select * from Redirections (nolock)", db);
                SqlDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    CustomRedirect country  = new CustomRedirect();
                    country.Id                  = (int)dr["id"];
                    country.Prefix              = (string)dr["Prefix"];
                    country.Redirect            = (string)dr["Redirect"];
                    list.Add(country);
                }
            }
            return list;
        }

        public static IEnumerable<CustomRedirect>   AllCache()
        {
            if (_redirections == null)
            {
                try
                {
                    lock (lockLoadingCache)
                    {
                        if (_redirections == null)
                        {
                            // Longest prefixes come first so the most specific redirect is checked
                            // before shorter ones. The sort is deferred and is redone on each
                            // enumeration.
                            _redirections = FindAll().OrderByDescending(r => r.Prefix.Length);
                        }
                    }
                }
                catch (Exception)
                {
                    // Valid only at startup (we initialise DataAccess in static code it is not ok)
                    _redirections = new List<CustomRedirect>();
                }
            }
            return _redirections;
        }

        public static string RenderHtml()
        {
            StringBuilder   sb = new StringBuilder("<table class=tableSpaced>");
            // Values are HTML-encoded before they are inserted into the HTML.
            foreach (CustomRedirect r in FindAll().OrderBy(r => r.Prefix, StringComparer.CurrentCultureIgnoreCase))
            {
                sb.AppendFormat("<tr><td><img src=\"/images/pos/delete.png\" onclick='deleteRedirection({2})'></td><td>{0}</td><td>-></td><td>{1}</td></tr>", HttpUtility.HtmlEncode(r.Prefix), HttpUtility.HtmlEncode(r.Redirect), r.Id);
            }
            sb.Append("</table>");
            return sb.ToString();
        }

        public static void  Delete(int id)
        {
            using (SqlConnection db = Sql.GetConnection())
            {
                SqlCommand command = new SqlCommand("delete from Redirections where id = @pId", db);
                command.Parameters.Add("@pId", SqlDbType.Int).Value = id;
                command.ExecuteNonQuery();
            }
            // Clearing the cache makes the deleted redirect stop applying on the next lookup.
            _redirections = null;
        }
    }
}
