using System.Web;
using System.Web.Routing;
using System.Web.SessionState;
using Oblelor.Api;
using WebSite.Admin;

namespace WebSite.Gateway.Square {
    /// <summary>
    /// IsReusable is true, so one instance serves all requests and keeps no per-request state.
    /// </summary>
    public class SquareCallback : IHttpHandler, IAjaxHandler, IRouteHandler, IReadOnlySessionState, IRequiresSessionState {
        public const string Url = "gateway/square/callback";
        public string HandlerPath => Url;

        public void ProcessRequest(HttpContext context) {
            SquareWrapper.Log($"Callback: {context.Request.HttpMethod} {context.Request.Url}");

            var square = new SquareWrapper();
            // The referenceId is the idStr
            var order = Pos.Shared.InternetOrder.Select(Pos.Shared.Util.StrToInt(context.Request.QueryString["referenceId"].Substring(1)));
            var transactionId = context.Request.QueryString["transactionId"];
            square.CheckTransaction(transactionId, order);

            // Redirects in the customer's language.
            context.Response.Redirect(OnlineCart.GetConfirmationUrl(order.Customer.Lang));
        }

        public bool IsReusable => true;
        public IHttpHandler GetHttpHandler(RequestContext requestContext) => this;
    }
}
