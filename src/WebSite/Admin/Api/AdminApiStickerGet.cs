using Oblelor;
using Oblelor.Api;
using static Oblelor.GlobalDb;
using Oblelor.Models;
using GlobalDb = Oblelor.GlobalDb;
using Pos.Shared;
using System.Web;
using System.Drawing.Imaging;

namespace WebSite.Admin.Api
{
    public class AdminApiStickerGet : ApiBaseJson
    {
        public override string HandlerPath => "/admin/api/sticker/get";

        /// <summary>
        /// Default values are kept in the JSON, so zero and false fields on the sticker still reach
        /// the client.
        /// </summary>
        protected override bool JsonIgnoreDefaultValue => false;
        public override object _ProcessRequest(HttpContext context)
        {
            int id = Util.StrToInt(context.Request.QueryString["id"]);
            var sticker = Db.Stickers.Get(id);
            // An unknown id returns null. Elements with IdImage 0 get no image URL.
            if (sticker?.Elements!=null)
            {
                foreach (var el in sticker.Elements)
                {
                    if (el.IdImage!=0)
                    {
                        // Image URLs are built at the primary product image size.
                        el.UrlImage = PhotoExt.GetPictureUrl(Settings, el.IdImage, Settings.DisplayProductPrimaryImageSize);
                    }
                }
            }
            return sticker;
        }
    }
}
