using System;
using Oblelor.Api;
using Pos.Shared;

namespace Oblelor.Rpc
{
    public class RpcPunchIn : RpcBaseJson<bool, EmployeeOnline>
    {
        public RpcPunchIn() : base(Permission.Null)
        {
        }
        /// <summary>
        /// Done in ApiFactory GetApiFromHandlerPath
        /// </summary>
        public override string HandlerPath => "/rpc/punch-in";

        public override EmployeeOnline Process(bool _)
        {
            // Permission.Null lets any logged-in employee punch in. An employee and a request
            // header are still required.
            if (Employee == null)
                throw new ArgumentException(nameof(Employee));
            if (RequestHeader == null)
                throw new ArgumentException(nameof(RequestHeader));

            var db = GlobalDb.DefaultNotNull.EmployeeOnline;

            var empOnline = db.GetByEmployee(Employee.Id);
            // When the employee is already online at another store, every computer is punched out
            // first, so the employee is online in one store only.
            if (empOnline != null && empOnline.IdStore != RequestHeader.IdStore)
            {
                // the employee punch-in on a new store, reset its punch card.
                db.PunchOutAllComputers(Employee.Id);
            }

            return db.Punch(Employee, RequestHeader.IdStore, RequestHeader.Computer);
        }
    }
}
