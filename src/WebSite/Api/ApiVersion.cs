using Oblelor;
using Oblelor.Api;
using System;
using System.Net;
using System.Web;

namespace WebSite.Api {
	public class ApiVersion : ApiBaseJson {
		public ApiVersion() : base(true) {
		}

		public override string HandlerPath => "api/version";

		/// <summary>
		/// Returns only the Version field of the license check response for this installation's
		/// authentication value.
		/// </summary>
		public override object _ProcessRequest(HttpContext context) {
			using (WebClient wc = new WebClient()) {
				return Newtonsoft.Json.Linq.JObject.Parse(wc.DownloadString("https://license.example/api/license/check/?guid=" + Pos.Shared.Settings.Current.Authentication))["Version"];
			}
		}
	}
}
