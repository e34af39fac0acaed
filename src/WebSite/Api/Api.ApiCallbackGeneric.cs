using System.IO;
using System.Net.Http;
using System.Text;
using System.Web;
using System.Web.Routing;
using Oblelor;
using Oblelor.Api;
using Pos;
using Pos.Shared;

namespace WebSite.Api {
    public class ApiCallbackGeneric : ApiBaseJson {
        public override string HandlerPath => "api/callback-generic";

        public ApiCallbackGeneric() : base(true) { }

        /// <summary>
        /// Reads the whole request body as UTF-8 and writes it to the "callback-generic" log. The
        /// body is never parsed, and the handler always returns null.
        /// </summary>
        public override object _ProcessRequest(HttpContext context) {
            var stream = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var input = stream.ReadToEnd();

            LogFile.Log("callback-generic", input, true, false, true);
            return null;
        }
    }
}
