using System.Web;
using Oblelor;
using Oblelor.Api;

namespace WebSite.Api {
	public class ApiTest : ApiBaseJson {
		public ApiTest() : base(true) {
		}

		public override string HandlerPath => "api/test/generic-error";

		/// <summary>
		/// Always returns the same GenericError, whatever the request.
		/// </summary>
		public override object _ProcessRequest(HttpContext context) {
			return new GenericError("test error");
		}
	}
}
