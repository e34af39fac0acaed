using Oblelor.Api;
using GlobalDb = Oblelor.GlobalDb;
using Pos.Shared;
using System.Web;
using System.Drawing.Imaging;

namespace WebSite.Admin.Api
{
    class AdminApiStickerDelete : ApiBaseJson
    {
        public override string HandlerPath => "admin/api/sticker/delete";

        public override object _ProcessRequest(HttpContext context)
        {
            // A missing or non-numeric id becomes 0 before the delete. The result of Delete is
            // returned as is.
            return Db.Stickers.Delete(Util.StrToInt(context.Request.QueryString["id"],0));
        }
    }
}
