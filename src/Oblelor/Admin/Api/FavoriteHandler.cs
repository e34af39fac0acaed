using System.Collections.Generic;
using Oblelor.Api;
using Pos.Shared;
using System.Linq;
using WebSite.Models;
using System.Web;

namespace Oblelor.Admin.Api
{
    /// <summary>
    /// Return the latest Star Products
    /// </summary>
    public class FavoriteHandler : ApiBaseJson
    {
        public FavoriteHandler()
            : base(true)
        {
        }
        public override string HandlerPath { get { return "api/favorites"; } }
        public override object _ProcessRequest(HttpContext context )
        {
            // Products is set even when nothing matches, so the response holds an empty list
            // rather than null.
            FavoriteResponse r = new FavoriteResponse();
            r.Products = new List<ProductApi>();

            InternetOrder order = WebSite.SessionVariable.CurrentOrder;
            // Starred web products, most recently starred first, up to Settings.NbStarProducts.
            foreach (Product p in Product.AllWebSite().Where(p => p.IsFavorite).OrderByDescending(p=>p.DateProductStar).Take(Settings.NbStarProducts))
                r.Products.Add(new ProductApi(p, Culture.Lang, order, false, null));
            return r;
        }
    }
    public class FavoriteResponse
    {
        public List<ProductApi> Products;
    }


}
