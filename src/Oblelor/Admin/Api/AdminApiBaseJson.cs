using System.Collections.Generic;
using System.Web.SessionState;
using Oblelor.Api;
using Pos.Shared;
using WebSite;

namespace Oblelor.Admin.Api
{
    /// <summary>
    /// Base for admin endpoints. The session employee is loaded and the permission checked before
    /// every request, through BeforeProcess.
    /// </summary>
    public abstract class AdminApiBaseJson<TRequest, TResponse> : ApiObject<TRequest, TResponse>, Oblelor.Rpc.IRpc, IReadOnlySessionState
    {
        private readonly Permission _permissionRequired;
        public Employee Employee;
        public IDatabase Db { get; set; }

        protected AdminApiBaseJson(Permission permissionRequired, string handlerUrl) : base(handlerUrl)
        {
            Db = GlobalDb.DefaultNotNull;
            _permissionRequired = permissionRequired;
            BeforeProcess += OnBeforeProcess;
        }

        private void OnBeforeProcess(ApiContext context)
        {
            Employee = SessionVariable.CurrentEmployee;
            CheckPermission();
        }

        /// <summary>
        /// Permission.Free skips every check, so those endpoints also run with no employee in
        /// session. Otherwise, a missing employee and a missing permission raise different error
        /// codes.
        /// </summary>
        private void CheckPermission()
        {
            if(_permissionRequired == Permission.Free)
            {
                return;
            }

            if(Employee == null)
            {
                throw new OblelorErrorException("EmployeeNotConnected", "The employee is not connected. Session lost?");
            }

            if(!Employee.HasPermission(_permissionRequired))
            {
                var context = new Dictionary<string, string>();
                context["Employee"] = Employee.ToString();
                context["Permission"] = _permissionRequired.ToString();
                throw new OblelorErrorException("PermissionDenied", "The current employee connected", context);
            }
        }
    }
}
