using Oblelor.Api;
using static Oblelor.GlobalDb;
using GlobalDb = Oblelor.GlobalDb;
using Pos.Shared;
using System.Web;
using Oblelor;

namespace WebSite.Admin.Api
{
    public class AdminApiWishListListing : ApiBaseJson
    {
        public override string HandlerPath => "admin/api/wishlist/list";

        public override object _ProcessRequest(HttpContext context)
        {
            // Every wish list, without filtering.
            return WishList.Find();
        }
    }
}
