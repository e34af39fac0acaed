using Oblelor;
using Oblelor.Api;
using static Pos.Shared.Images;
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Web;

namespace WebSite.Admin.Api
{
    /// <summary>
    /// Same upload as AdminApiImageUpload, but the type comes from a form field. The response has
    /// the JSON names "success" and "file", set by the DataMember attributes.
    /// </summary>
    public class AdminApiImageUploadTrumbowyg : ApiBaseJson
    {
        public override string HandlerPath => "api/image/upload/Trumbowyg";

        public AdminApiImageUploadTrumbowyg() : base(true)
        {
        }

        public override object _ProcessRequest(HttpContext context)
        {
            if (context.Request.Files.Count <= 0)
                throw new OblelorException("File not specified");

            var stream = context.Request.Files[0].InputStream;
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, (int)stream.Length);

            Pos.Shared.Images.Type type = Pos.Shared.Images.Type.Sticker;
            // The type is read from the posted form, not from the query string.
            var typeStr = context.Request.Form["type"];
            if (!string.IsNullOrWhiteSpace(typeStr))
            {
                Enum.TryParse(typeStr, out type);
            }

            var id = ImageUpload.UploadImage(buffer, false, type);

            return new ImageUploadResponse(Oblelor.PhotoExt.GetPictureUrl(Settings, id));
        }

        [DataContract]
        public class ImageUploadResponse
        {
            [DataMember(Name = "success")]
            public bool Success { get; set; }
            [DataMember(Name = "file")]
            public string UrlImage { get; set; }

            public ImageUploadResponse(string urlImage)
            {
                Success = true;
                UrlImage = urlImage;
            }
        }
    }
}
