using System.Linq;
using System.Web;
using System.Web.SessionState;
using Oblelor.Api;
using Pos.Shared;
using WebSite.Models;

namespace Oblelor.Admin.Api
{
    public class ApiEvents : ApiBaseJson, IRequiresSessionState
    {
        public override string HandlerPath => "api/events";

        public override object _ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/json";
            context.Response.Cache.SetCacheability(HttpCacheability.NoCache);

            // Only events available today or later, earliest first.
            var query = Product.AllWebSite().Where(p => p.Type == ProductType.Event && p.DateAvailableAt >= System.DateTime.Today).OrderBy(p => p.DateAvailableAt);
            // Nb defaults to 10.
            var nb = Util.StrToInt(context.Request.QueryString["Nb"], 10);

            // Built with the session's current order and language.
            return query.Take(nb).Select(p => new ProductApi(p, Translation.Lang, WebSite.SessionVariable.CurrentOrder, false));
        }

        public ApiEvents() : base(true)
        {
        }
    }
}
