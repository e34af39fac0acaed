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
  /// Supplier portal handler that marks a product as Liquidation, which is treated as "no
  /// re-order". The session is read-only.
  /// </summary>
  public class SupplierDisableRenewal : IHttpHandler, IRouteHandler, IReadOnlySessionState, IRequiresSessionState, IAjaxHandler
  {
    public const string Url = "Fournisseur/DesactivateRenewal"; 

    public string HandlerPath => Url;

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

      // The supplier must own the product before its status is changed.
      if (!sessionSupplier.HasAccessTo(product))
      {
        SendError(context, "No access to product");
        return;
      }

      // A product already in Liquidation is answered with an error and is not saved again.
      if (product.Status == ProductStatus.Liquidation)
      {
        context.Response.Write("Error: already set as no re-order");
        SendError(context, "already set as no re-order");
        return;
      } 
     
      // The status change is persisted immediately. This handler has no path that reverts it.
      product.Status = ProductStatus.Liquidation;
      product.Save();

      context.Response.Write(JsonConvert.SerializeObject(new SupplierDisableRenewalResposne()
      {
        Error = false
      }));
    }

    private void SendError(HttpContext context, string error)
    {
      context.Response.Write(JsonConvert.SerializeObject(new SupplierDisableRenewalResposne()
      {
        Error = true,
        Message = error
      }));
    }

    public IHttpHandler GetHttpHandler(RequestContext requestContext)
    {
      return this;
    }

    public bool IsReusable => false;
  }

  public class SupplierDisableRenewalResposne
  {
    public bool Error;
    public string Message;
  }
}
