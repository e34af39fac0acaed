using System;
using Oblelor.Api;
using Pos.Shared;

namespace Oblelor.Rpc
{
    public class RpcPunchOut : RpcBaseJson<EmployeeOnline.PunchOutRequest, bool>
    {
        public RpcPunchOut() : base(Permission.Null)
        {
        }
        /// <summary>
        /// Done in ApiFactory GetApiFromHandlerPath
        /// </summary>
        public override string HandlerPath => "/rpc/punch-out";

        public override bool Process(EmployeeOnline.PunchOutRequest request)
        {
            if (Employee == null)
                throw new ArgumentException(nameof(Employee));
            if (RequestHeader == null)
                throw new ArgumentException(nameof(RequestHeader));
            // The employee to punch out comes from the request, not from the caller, so one
            // session can punch out another employee id.
            if (request.IdEmployee == 0)
                throw new ArgumentException(nameof(request.IdEmployee));
            // A computer is required even when punching out of all computers.
            if (string.IsNullOrWhiteSpace(RequestHeader.Computer))
                throw new ArgumentException(nameof(RequestHeader.Computer));

            var db = GlobalDb.DefaultNotNull.EmployeeOnline;

            // IsAllComputers clears every computer of the employee. Otherwise, only the calling
            // computer is cleared.
            if (request.IsAllComputers)
            {
                return db.PunchOutAllComputers(request.IdEmployee);
            }
            else
            {
                return db.PunchOut(request.IdEmployee, RequestHeader.Computer);
            }
        }
    }
}
