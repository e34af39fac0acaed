using System.Web;
using System.Web.Routing;
using Oblelor;
using Oblelor.Api;
using Newtonsoft.Json;
using WebSite.Pages;

namespace WebSite.Api
{
  /// <summary>
  /// Not built on ApiBase, so there is no JSON error body, request log or CORS header.
  /// GetHttpHandler returns this one instance for every request.
  /// </summary>
  public class PortfolioSave : IHttpHandler, IRouteHandler, IAjaxHandler
  {
    public const string Url = "api/portfolio/save";
    public string HandlerPath => Url;

    public void ProcessRequest(HttpContext context)
    {
      context.Response.ContentType = "text/json";

      using (var s = new System.IO.StreamReader(context.Request.InputStream))
      using (var reader = new JsonTextReader(s))
      {
        var portfolio = new JsonSerializer().Deserialize<Portfolio>(reader);

        portfolio.Save();

        // Echoes the portfolio as it is after Save.
        context.Response.Write(JsonConvert.SerializeObject(portfolio));
      }
    }

    public bool IsReusable => true;

    public IHttpHandler GetHttpHandler(RequestContext requestContext)
    {
      return this;
    }
  }
}
