using System;
using System.Collections.Generic;
using Pos.Shared;
using System.Web;
using System.Web.SessionState;
using System.Web.Routing;
using Oblelor.Api;
using Newtonsoft.Json;

namespace Oblelor.Admin.Api
{
    [Obsolete]
    public class ApiWishList : IHttpHandler, IRouteHandler, IReadOnlySessionState, IRequiresSessionState, IAjaxHandler
    {
        public string HandlerPath { get { return "ajax/wishlish.axd"; } }
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/json";
            WishListResponse wishListResponse = new WishListResponse();
            try
            {

                int idCustomer = WebSite.SessionVariable.CurrentCustomerId;
                // An anonymous visitor (id 0) gets LoginRequired. The wishlist for id 0 is still
                // loaded into the session below.
                if (idCustomer == 0)
                {
                    wishListResponse.LoginRequired = true;
                }
                else
                {

                    string operation = context.Request.QueryString["operation"];
                    int idProduct = Util.StrToInt(context.Request.QueryString["idProduct"], 0);
                    // A missing or non-numeric idProduct becomes 0 and is reported as not found.
                    // An unknown operation changes nothing but still returns the count.
                    if (idProduct == 0)
                        wishListResponse.Error = "Product not found";
                    else if (operation == "add")
                        WishList.Add(idCustomer, idProduct);
                    else if (operation == "remove")
                        WishList.Remove(idCustomer, idProduct);
                }

                // The session wishlist is reloaded on every request, so NbProducts reflects the
                // add or remove.
                WebSite.SessionVariable.CurrentWishlist = WishList.GetWishListDictionnary(idCustomer);
                wishListResponse.NbProducts = WebSite.SessionVariable.CurrentWishlist.Count;
                context.Response.Write(JsonConvert.SerializeObject(wishListResponse));
            }
            catch(Exception ex)
            {
                wishListResponse.Error = ex.Message;
                // On an exception, only the raw message is written, not the JSON response.
                context.Response.Write(ex.Message);
            }
        }
        public IHttpHandler GetHttpHandler(RequestContext requestContext)
        {
            return this;
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }

    public class WishListResponse
    {
        public bool LoginRequired { get; set; } = false;
        public int NbProducts { get; set; } = 0;
        public string Error { get; set; } = null;
    }
}
