using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Web;
using System.Web.Routing;
using Oblelor.Api;
using Pos.Shared;
using QRCoder;

namespace WebSite.Api {
    public class ApiQRcode : IAjaxHandler {
        public string HandlerPath { get { return "api/qrcode"; } }

        /// <summary>
        /// Returns a PNG of the "data" query value. Any origin may fetch it.
        /// </summary>
        public void ProcessRequest(HttpContext context) {
            context.Response.ContentType = "image/png";
            context.Response.AddHeader("Access-Control-Allow-Origin", "*");
            context.Response.TrySkipIisCustomErrors = true; // send our custom error message

            var data = context.Request.QueryString["data"];
            var qrGenerator = new QRCodeGenerator();
            // ECC level L is the lowest error-correction level, which gives the fewest modules for
            // the data.
            var qrCodeData = qrGenerator.CreateQrCode(data, QRCodeGenerator.ECCLevel.L, false, false, QRCodeGenerator.EciMode.Default);
            var qrCode = new QRCode(qrCodeData);
            // Each module is drawn 10 pixels wide. The result is rescaled to "size" below.
            var tmp = qrCode.GetGraphic(10);
            // White is made transparent before rescaling so the scaled copy keeps the
            // transparency.
            tmp.MakeTransparent(System.Drawing.Color.White);
            // 150 is the fallback passed to StrToInt. The image is always square, size by size.
            var size = Util.StrToInt(context.Request.QueryString["size"], 150);
            var result = new System.Drawing.Bitmap(tmp, size, size); // for the transparent one to be working
            result.Save(context.Response.OutputStream, ImageFormat.Png);
        }

        public bool IsReusable {
            get {
                return true;
            }
        }

        public System.Web.IHttpHandler GetHttpHandler(RequestContext requestContext) {
            return this;
        }
    }
}
