using Oblelor;
using Oblelor.Api;
using Pos.Shared;
using WebSite.Gateway.Bambora;

namespace WebSite.Api.Gateway {
	public class ApiBambora3dSecureDisplayConfirmationPage : ApiBaseJson {
		public ApiBambora3dSecureDisplayConfirmationPage() : base(true) {
		}

		public override string HandlerPath => ApiUrl;

		public const string ApiUrl = "/api/bambora/3dsecure";

		/// <summary>
		/// Writes the stored page for the tag as HTML and ends the response. Because End stops the
		/// request, the null return is not reached.
		/// </summary>
		public override object _ProcessRequest(System.Web.HttpContext context) {
			string tag = context.Request.QueryString["tag"];
			context.Response.Clear();
			context.Response.ContentType = "text/html";
			context.Response.WriteFile(new WebSite.Gateway.Bambora.Bambora3dSecure.Bambora3dSecureTemporaryRedirectPage().GetFilename(tag));
			context.Response.End();
			return null;
		}
	}
}
