using Oblelor.Api;
using System.Web;
using System.Drawing.Imaging;
using BarcodeLib;

namespace WebSite.Api {
	/// <summary>
	/// Renders the "data" query value as a Code 128 PNG. A blank or missing value gives an empty
	/// body that still carries the PNG content type.
	/// </summary>
	public class ApiBarcode : IAjaxHandler {
		public string HandlerPath => "api/barcode";

		public void ProcessRequest(HttpContext context) {
			context.Response.ContentType = "image/png";
			context.Response.AddHeader("Access-Control-Allow-Origin", "*");
			context.Response.TrySkipIisCustomErrors = true;
			string text = context.Request.QueryString["data"];
			if (!string.IsNullOrWhiteSpace(text)) {
				Barcode barcode = new Barcode(text, TYPE.CODE128);
				// Width and height default to 200 and 50 pixels when the query value gives no
				// number.
				barcode.Width = Pos.Shared.Util.StrToInt(context.Request.QueryString["width"], 200);
				barcode.Height = Pos.Shared.Util.StrToInt(context.Request.QueryString["height"], 50);
				barcode.Encode(TYPE.CODE128);
				barcode.EncodedImage.Save(context.Response.OutputStream, ImageFormat.Png);
			}
		}

		public bool IsReusable => true;

		public System.Web.IHttpHandler GetHttpHandler(System.Web.Routing.RequestContext requestContext) {
			return this;
		}
	}
}
