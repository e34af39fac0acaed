using Oblelor.Api;
using Newtonsoft.Json;
using Pos.Shared;
using System.Web;
using System.Web.Routing;
using System.Web.SessionState;
using WebSite.Admin;
using WebSite.Models;

namespace WebSite
{
  /// <summary>
  /// Supplier portal handler. Declaring IReadOnlySessionState gives read-only session access, which
  /// is enough to read SupplierLoginSession.
  /// </summary>
  public class SupplierDate : IHttpHandler, IRouteHandler, IReadOnlySessionState, IRequiresSessionState, IAjaxHandler
  {
    public const string UrlPath = "Fournisseur/Date";
    public string HandlerPath => UrlPath;

    public const string QueryStringDate = "date";
    public const string QueryStringDateRemove = "remove";

    public void ProcessRequest(HttpContext context)
    {
      context.Response.ContentType = "text/json";

      int idProduct = context.Request.QueryString["idProduct"].StrToInt();

      if (!(context.Session["SupplierLoginSession"] is SupplierLoginSession sessionSupplier))
      {
        // A lost session is answered in plain text rather than JSON, so clients must test for this
        // string before parsing.
        context.Response.Write("Error: SessionLost");
        return;
      }

      Product product = Product.Cache(idProduct);
      if (product == null)
      {
        SendError(context, "Product not found");
        return;
      }

      // The supplier must own the product before anything is written.
      if (!sessionSupplier.HasAccessTo(product))
      {
        SendError(context, "No access to product");
        return;
      }

      string dateStr = context.Request.QueryString[SupplierDate.QueryStringDate];
      // "remove" clears the availability date by setting DateTime.MinValue; any other value goes
      // through ParseDate.
      if (dateStr == SupplierDate.QueryStringDateRemove)
      {
        product.DateAvailableAt = System.DateTime.MinValue;
      }
      else
      {
        product.DateAvailableAt = AdminReportUtil.ParseDate(dateStr);
      }

      product.Save();

      context.Response.Write(JsonConvert.SerializeObject(new SupplierDateResponse()
      {
        Error = false
      }));
    }

    private void SendError(HttpContext context, string error)
    {
      context.Response.Write(JsonConvert.SerializeObject(new SupplierDateResponse()
      {
        Error = true,
        Message = error
      }));
    }

    public IHttpHandler GetHttpHandler(RequestContext requestContext)
    {
      return this;
    }

    /// <summary>
    /// The handler keeps no fields, so the single instance returned by GetHttpHandler carries no
    /// request state.
    /// </summary>
    public bool IsReusable => false;
  }

  public class SupplierDateResponse
  {
    public bool Error;
    public string Message;
  }

}
