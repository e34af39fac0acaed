using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using Oblelor.Api;
using Newtonsoft.Json;
using Pos.Shared;
using WebSite.Models;

namespace Oblelor.Admin.Api
{
 public class ApiProductsStar : IAjaxHandler, IRequiresSessionState
 {
  public string HandlerPath => "Api/StarProducts";

  public void ProcessRequest(HttpContext context)
  {
   context.Response.ContentType = "text/json";
   context.Response.AddHeader("Access-Control-Allow-Origin", "*");
   Thread.CurrentThread.CurrentCulture = CultureInfo.CurrentCulture;
   // Shares the NewProductCountMax default with the new-products endpoint.
   int nb = Util.StrToInt(context.Request.QueryString["Nb"], Pos.Shared.Settings.Current.NewProductCountMax);
   var products = new List<ProductApi>();
   var order = WebSite.SessionVariable.CurrentOrder;

   // Favorites, most recently starred first; each is replaced by its template before being
   // serialized.
   foreach (Product product in Product.AllWebSite().Where(p => p.IsFavorite).OrderByDescending(p => p.DateProductStar).Take(nb).Select(p => p.GetTemplate()))
   {
    // Unlike the new-products endpoint, uses the session language.
    products.Add(new ProductApi(product, Translation.Lang, order, true));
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
