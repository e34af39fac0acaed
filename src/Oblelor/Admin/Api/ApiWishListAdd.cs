using System.Web;
using System.Web.SessionState;
using Oblelor.Api;
using Newtonsoft.Json;
using Pos.Shared;
using WebSite;
using WebSite.Models;
using WishList = Pos.Shared.WishList;
 
namespace Oblelor.Admin.Api
{
 public class ApiWishlistAdd : IAjaxHandler, IRequiresSessionState
 {
  public string HandlerPath => "api/wishlist-add";

  public void ProcessRequest(HttpContext context)
  {
   context.Response.ContentType = "text/json";
   context.Response.Cache.SetCacheability(HttpCacheability.NoCache);

   // Errors are written as plain strings, not JSON.
   var idProduct = Util.StrToInt(context.Request.QueryString["idProduct"]);

   if (idProduct == 0)
   {
    context.Response.Write("idProduct not specified");
    return;
   }

   var product = Product.Cache(idProduct);
   if (product == null)
   {
    context.Response.Write("Product not found");
    return;
   }

   var idCustomer = SessionVariable.CurrentCustomerId;
   // Only a logged-in customer can add to a wishlist.
   if (idCustomer == 0)
   {
    context.Response.Write("Vous devez être connecté");
    return;
   }

   WishList.Add(idCustomer, idProduct);
   // Reloads the session wishlist after the change so later pages see it.
   SessionVariable.CurrentWishlist = WishList.GetWishListDictionnary(idCustomer);

   context.Response.Write(JsonConvert.SerializeObject(new WishlistInformation(product)));
  }

  public bool IsReusable => false;

  public IHttpHandler GetHttpHandler(System.Web.Routing.RequestContext requestContext)
  {
   return this;
  }
 }
}
