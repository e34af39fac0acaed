using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using Oblelor.Api;
using Newtonsoft.Json;
using Pos.Shared;
using WebSite.Models;

namespace Oblelor.Admin.Api
{
 public class ApiProductsNew : IAjaxHandler, IRequiresSessionState
 {
  public string HandlerPath => "Api/NewProducts";

  public void ProcessRequest(HttpContext context)
  {
   context.Response.ContentType = "text/json";
   // Any origin may read this response.
   context.Response.AddHeader("Access-Control-Allow-Origin", "*");
   var listing = new ProductListing(GlobalDb.DefaultNotNull);
   listing.IsNew = true;
   List<ProductApi> products = new List<ProductApi>();
   var internetOrder = WebSite.SessionVariable.CurrentOrder;
   // Nb defaults to the NewProductCountMax setting.
   int nb = Util.StrToInt(context.Request.QueryString["Nb"], Pos.Shared.Settings.Current.NewProductCountMax);
   foreach (Product product in listing.GetProductSorted().Take(nb))
   {
    // Product text is built with "fr" whatever the session language.
    products.Add(new ProductApi(product, "fr", internetOrder, false));
   }

   context.Response.Write(JsonConvert.SerializeObject(products));
  }

  public bool IsReusable => true;

  public IHttpHandler GetHttpHandler(System.Web.Routing.RequestContext requestContext)
  {
   return this;
  }
 }
}
