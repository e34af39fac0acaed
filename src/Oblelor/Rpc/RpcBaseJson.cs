using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using Newtonsoft.Json;
using Oblelor.Api;
using Pos.Shared;

namespace Oblelor.Rpc
{
    /// <summary>
    /// Base of the /rpc/ entry points the tills call over HTTP: the request is the JSON body (or,
    /// for an object, the query string and form fields), the answer the JSON of the response. The
    /// till names itself in the RequestHeader HTTP header; the employee is the one of that header
    /// (else the employee connected to the back office), and must hold the permission the entry
    /// point names (Null and Free: any caller).
    /// </summary>
    public abstract class RpcBaseJson<TRequest, TResponse> : ApiBase, IRpc
    {
        private readonly Permission _permissionRequired;

        public IDatabase Db { get; set; }

        public Employee Employee { get; protected set; }

        public RequestHeader RequestHeader { get; private set; }

        /// <summary>
        /// When set (the default), a till's header is checked (see ValidateStore).
        /// </summary>
        public bool IsValidateStore { get; set; } = true;

        protected RpcBaseJson(Permission permissionRequired) : base(false)
        {
            _permissionRequired = permissionRequired;
            Db = GlobalDb.DefaultNotNull;
        }

        public abstract TResponse Process(TRequest input);

        protected override void _PreProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "application/json";

            RequestHeader = RequestHeader.Parse(context.Request.Headers[RequestHeader.HttpHeaderName]);
            Employee = FindEmployee();

            CheckPermission();
            ValidateStore();

            var input = ReadRequest(context.Request);
            var result = Process(input);

            var json = JsonConvert.SerializeObject(result);
            Log.SendLength = json.Length;
            context.Response.Write(json);
        }

        Employee FindEmployee()
        {
            var password = RequestHeader?.EmployeePassword;
            if (!string.IsNullOrWhiteSpace(password))
            {
                password = password.Trim();
                var idEmployee = RequestHeader.IdEmployee;
                return Db.Employees.Find().FirstOrDefault(e => (idEmployee == 0 || e.Id == idEmployee) && e.HasPassword(password));
            }

            return WebSite.SessionVariable.CurrentEmployee;
        }

        void CheckPermission()
        {
            if (_permissionRequired == Permission.Null || _permissionRequired == Permission.Free)
            {
                return;
            }

            if (Employee == null)
            {
                throw new OblelorErrorException("EmployeeNotConnected", "The employee is not connected. Session lost?");
            }

            if (!Employee.HasPermission(_permissionRequired))
            {
                var context = new Dictionary<string, string>();
                context["Employee"] = Employee.ToString();
                context["Permission"] = _permissionRequired.ToString();
                throw new OblelorErrorException("PermissionDenied", "The current employee connected", context);
            }
        }

        /// <summary>
        /// A till's header must name a known store (or none) and, when the settings accept only authorized
        /// installations, come from an authorized computer. Calls without a header (back office)
        /// are not a till's.
        /// </summary>
        void ValidateStore()
        {
            if (!IsValidateStore || RequestHeader == null) return;

            if (RequestHeader.IdStore != 0 && Db.Stores.Get(RequestHeader.IdStore) == null)
            {
                throw new OblelorErrorException("StoreInvalid", "The request header does not name a known store", "IdStore", RequestHeader.IdStore.ToString());
            }

            if (Pos.Shared.Settings.Current.AuthorizedInstallation && !new Database.SqlServer.SqlServerComputer().IsAuthorized(RequestHeader.FingerPrint))
            {
                throw new OblelorErrorException("ComputerNotAllowed",
                     "Cet ordinateur n'est pas autorisé à se connecter. Contacter votre supérieur pour en obtenir la permission!",
                     nameof(Computer), RequestHeader.FingerPrint ?? RequestHeader.Computer ?? string.Empty);
            }
        }

        static TRequest ReadRequest(HttpRequest request)
        {
            string body;
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
            {
                body = reader.ReadToEnd();
            }

            if (string.IsNullOrWhiteSpace(body))
            {
                var type = typeof(TRequest);
                if (type.IsClass && type != typeof(string))
                {
                    return ApiHelper.HttpRequestToObject<TRequest>(new MemoryStream(), request.QueryString, request.Form);
                }
                return default(TRequest);
            }

            try
            {
                return JsonConvert.DeserializeObject<TRequest>(body);
            }
            catch (JsonException e)
            {
                throw new OblelorException("ErrorInvalidJson", e.Message);
            }
        }
    }
}
