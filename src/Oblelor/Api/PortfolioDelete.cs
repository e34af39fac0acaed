using System.Web;
using System.Web.Routing;
using Newtonsoft.Json;
using Pos.Shared;

namespace Oblelor.Api
{
    public class PortfolioDelete : IHttpHandler, IRouteHandler, IAjaxHandler
    {
        public const string Url = "api/portfolio/delete";
        public string HandlerPath => Url;

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/json";
            // A missing or non-numeric id becomes 0. When Select returns null nothing is deleted,
            // but the response is still true.
            WebSite.Pages.Portfolio
                .Select(Util.StrToInt(context.Request.QueryString["id"], 0))?
                .Delete();
            context.Response.Write(JsonConvert.SerializeObject(true));
        }

        /// <summary>
        /// A single instance serves every request; the handler keeps no per-request fields.
        /// </summary>
        public bool IsReusable => true;
        public IHttpHandler GetHttpHandler(RequestContext requestContext) => this;
    }
}
