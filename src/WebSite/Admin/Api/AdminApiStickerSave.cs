using Oblelor.Api;
using Oblelor.Models;
using GlobalDb = Oblelor.GlobalDb;
using System;
using System.Linq;
using Pos.Shared;
using System.Web;
using System.IO;
using System.Drawing.Imaging;

namespace WebSite.Admin.Api
{
    public class AdminApiStickerSave : ApiBaseJson
    {
        public override string HandlerPath => "/admin/api/sticker/save";

        public override object _ProcessRequest(HttpContext context)
        {
            // Only POST is accepted. Any other method throws.
            if (context.Request.HttpMethod=="POST")
            {
                // Get JSON data from Body
                string json;
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    json = reader.ReadToEnd();
                }
                // The body is parsed by Sticker.ParseFromJson rather than a plain deserializer.
                Sticker sticker = Sticker.ParseFromJson(json);

                // Save
                Db.Stickers.Upsert(sticker);
                // The parsed sticker object is returned after the upsert.
                return sticker;
            }
            else throw new Exception("Only POST request");
        }
    }
}
