using Oblelor.Api;
using Pos.Shared;
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Web;
using System.Web.SessionState;
using Newtonsoft.Json;

namespace WebSite.Admin.Api
{
    /// <summary>
    /// Save settings
    /// </summary>
    public class ApiSettings : IHttpHandler, IAjaxHandler
    {
        /// <summary>
        /// Query String name for "KEY"
        /// </summary>
        public const string QueryStringKey = "key";
        /// <summary>
        /// Query String name for "VALUE"
        /// </summary>
        public const string QueryStringValue = "value";

        /// <summary>
        /// URL used to call this ApI
        /// </summary>
        public const string Url = "admin/api/setting";

        /// <summary>
        /// Url used to call this Api
        /// </summary>
        public string HandlerPath => Url;

        /// <summary>
        /// Handle Process Request
        /// </summary>
        /// <param name="context"></param>
        public void ProcessRequest(HttpContext context)
        {
            // Denied callers get a GenericError and no setting is touched.
            if (!SessionVariable.HasPermission(Permission.Setting))
            {
                context.Response.Write(JsonConvert.SerializeObject(new GenericError("Vous n'avez pas la permission pour faire des changements sur les configuration")));
                return;
            }

            context.Response.ContentType = "text/json";
            context.Response.Cache.SetCacheability(HttpCacheability.NoCache);

            // A key in the query string updates that single setting, and value may be null.
            // Without a key, every posted form field is saved.
            string key = context.Request.QueryString[QueryStringKey];
            string value = context.Request.QueryString[QueryStringValue];

            AdminSettingsHandlerResponse res = new AdminSettingsHandlerResponse();

            try
            {
                if (string.IsNullOrWhiteSpace(key))
                {
                    // An empty form only sets the error message. The loop below then does nothing.
                    if (context.Request.Form.AllKeys.Length == 0)
                    {
                        res.Error = "Aucune information sauvegardé / Nothing saved";
                    }

                    // Fields are saved in order. An exception stops the rest, but those already
                    // saved stay saved.
                    foreach (var setting in context.Request.Form.AllKeys)
                    {
                        // Save all settings from form POST
                        Settings.Current.Update(setting, context.Request.Form[setting]);
                    }
                }
                else
                {
                    Settings.Current.Update(key, value);
                }
            }
            catch(Exception ex)
            {
                // Failures are reported in Error instead of being thrown, so the reply is always
                // this JSON object.
                res.Error = ex.Message;
            }

            context.Response.Write(JsonConvert.SerializeObject(res));
        }

        /// <summary>
        /// Get Http Handler
        /// </summary>
        /// <param name="requestContext"></param>
        /// <returns></returns>
        public IHttpHandler GetHttpHandler(System.Web.Routing.RequestContext requestContext)
        {
            // The same instance handles every request, so no per-request data may be kept in
            // fields.
            return this;
        }

        /// <summary>
        /// I am reusable.
        /// </summary>
        public bool IsReusable => true;

        /// <summary>
        /// AdminSettingsHandlerResponse
        /// </summary>
        [DataContract]
        public class AdminSettingsHandlerResponse
        {
            /// <summary>
            /// Is there an error?
            /// </summary>
            [DataMember]
            public string Error;
        }
    }
}
