using Oblelor;
using Oblelor.Api;
using System;
using System.Linq;
using System.Web;

namespace WebSite.Api {
	public class ApiEmployeeLogin : ApiBaseJson {
		public ApiEmployeeLogin() : base(true) {
		}

		public override string HandlerPath => "api/employee/login";

		public override object _ProcessRequest(HttpContext context) {
			string password = context.Request["password"];
			if (string.IsNullOrWhiteSpace(password)) {
				return new GenericError ("Missing password");
			}

			password = password.Trim();
			// Returns the first employee whose password matches the trimmed input, or null when
			// none does.
			return Db.Employees.Find().FirstOrDefault(e => e.HasPassword(password));
		}
	}
}
