using Oblelor;
using Oblelor.Api;
using static Pos.Shared.Images;
using System;
using System.Linq;
using System.Web;
using System.Web.SessionState;

namespace WebSite.Admin.Api
{
    /// <summary>
    /// Stores the first uploaded file as an image and returns its id and URL. Any other files are
    /// ignored.
    /// </summary>
    public class AdminApiImageUpload : ApiBaseJson
    {
        public override string HandlerPath => "admin/api/image/upload";

        public AdminApiImageUpload() : base(true)
        {
        }

        public override object _ProcessRequest(HttpContext context)
        {
            if (context.Request.Files.Count <= 0)
                throw new OblelorException("File not specified");

            var stream = context.Request.Files[0].InputStream;
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, (int)stream.Length);

            // Sticker is used when no type is given. If TryParse fails, it sets type to the enum's
            // default value instead of keeping Sticker. Numeric strings parse even when they are
            // not defined in the enum.
            Pos.Shared.Images.Type type = Pos.Shared.Images.Type.Sticker;
            var typeStr = context.Request.QueryString["type"];
            if (!string.IsNullOrWhiteSpace(typeStr))
            {
                Enum.TryParse(typeStr, out type);
            }

            var id = ImageUpload.UploadImage(buffer, false, type);

            return new ImageUploadResponse(id, Oblelor.PhotoExt.GetPictureUrl(Settings, id));
        }

        public class ImageUploadResponse
        {
            public int IdImage { get; set; }

            public string UrlImage { get; set; }

            public ImageUploadResponse(int idImage, string urlImage)
            {
                IdImage = idImage;
                UrlImage = urlImage;
            }
        }
    }
}
