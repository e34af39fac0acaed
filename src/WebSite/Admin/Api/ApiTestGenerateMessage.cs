using Oblelor.Api;
using System.Web;

namespace WebSite.Admin.Api
{
    /// <summary>
    /// Test endpoint for the activity checker; only usable in debug
    /// </summary>
    public class ApiTestGenerateMessage: ApiBaseJson
    {
        /// <summary>
        /// Url Path to Api call
        /// </summary>
        public override string HandlerPath => "api/generate-activity";

        /// <summary>
        /// Compute
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public override object _ProcessRequest(HttpContext context)
        {
            // This handler only returns a fixed message and triggers nothing.
            return "It can only be used in debug";
        }
    }
}
