using Oblelor.Api;
using static Oblelor.GlobalDb;
using Db = Pos.Shared.Db;
using GlobalDb = Oblelor.GlobalDb;
using Pos.Shared;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using System.IO;
using Oblelor;
using Oblelor.Admin;

namespace WebSite.Admin.Api
{
    /// <summary>
    /// Save a communication
    /// </summary>
    public class AdminApiCommunication: IHttpHandler, IAjaxHandler, IReadOnlySessionState, IRequiresSessionState
    {
        public const string Url = "admin/api/communication/save";

        public string HandlerPath => Url;

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/json";

            // The permission is checked before the body is read, so a denied caller gets a
            // GenericError and nothing is saved.
            if (! SessionVariable.HasPermission(Permission.AdvanceMarketing))
            {
                context.Response.Write(Newtonsoft.Json.JsonConvert.SerializeObject(new GenericError("Permission denied. Required AdvanceMarketing")));
                return;
            }

            // Only a POST body is read and saved. Other methods go straight to the reply.
            if (context.Request.HttpMethod=="POST")
            {
                // Get JSON data from Body
                string json;
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    json = reader.ReadToEnd();
                }
                Communication communication = Newtonsoft.Json.JsonConvert.DeserializeObject<Communication>(json);
                communication.Save();
            }

            // The caller gets a bare true once the save has returned.
            context.Response.Write(Newtonsoft.Json.JsonConvert.SerializeObject(true));
        }

        public bool IsReusable  => true;

        public IHttpHandler GetHttpHandler(System.Web.Routing.RequestContext requestContext)
        {
            return this;
        }

    }
}
