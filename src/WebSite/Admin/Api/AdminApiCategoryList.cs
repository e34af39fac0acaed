/*
 * Returns JSON holding a fixed entry with Id 1 for all categories, followed by the top-level
 * categories (type 1 under parent 1) of the database named in the query string.
 * AdminApiCategoryCopy treats id 1 as copying every product. Without the ProductEdit permission it
 * answers 400 with a GenericError.
 */
using Oblelor;
using Oblelor.Api;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Routing;
using WebSite.Api;

namespace WebSite.Admin.Api
{
    public class AdminApiCategoryList : IHttpHandler, IRouteHandler, IAjaxHandler
    {
        public string HandlerPath => "admin/api/category/list/";

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/json";
            if (!SessionVariable.HasPermission(Pos.Shared.Permission.ProductEdit))
            {
                context.Response.StatusCode = 400;
                context.Response.Write(JsonConvert.SerializeObject(new GenericError("Permission AdminApiCategoryList")));
                return;
            }

            var categories = new List<ApiCategories.CategoryData>();
            categories.Add(new ApiCategories.CategoryData {Id = 1, Title = "Tout les catégories"});
            using (var cn = Sql.GetConnection())
            {
                // Moves the open connection to the requested catalog before querying it.
                cn.ChangeDatabase(context.Request.QueryString["database"]);

                using (var cmd = new System.Data.SqlClient.SqlCommand("select data from category where type = 1 and idParent = 1", cn))
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var cat = Pos.Shared.Category.Deserialize(reader[0] as byte[]);

                            categories.Add(new ApiCategories.CategoryData { Id = cat.Id, Title = cat.Title });
                        }
                    }
                }
            }

            context.Response.Write(Newtonsoft.Json.JsonConvert.SerializeObject(categories));
        }

        /// <summary>
        /// One instance serves every request, as GetHttpHandler returns this; the handler has no
        /// fields to share.
        /// </summary>
        public bool IsReusable => true;

        public IHttpHandler GetHttpHandler(RequestContext requestContext)
        {
            return this;
        }
    }
}
