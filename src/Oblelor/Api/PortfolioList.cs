using System.Web;
using System.Web.Routing;
using Newtonsoft.Json;

namespace Oblelor.Api
{
    public class PortfolioList : IHttpHandler, IRouteHandler, IAjaxHandler
    {
        public const string Url = "api/portfolio/list";
        public string HandlerPath => Url;

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/json";
            // Returns the whole result of Find, with no paging or filtering.
            context.Response.Write(JsonConvert.SerializeObject(
                WebSite.Pages.Portfolio.Find()));
        }

        /// <summary>
        /// Reusable across requests because the handler keeps no state.
        /// </summary>
        public bool IsReusable => true;
        public IHttpHandler GetHttpHandler(RequestContext requestContext) => this;
    }
}
