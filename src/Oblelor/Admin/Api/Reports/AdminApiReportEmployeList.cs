using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using Oblelor.Api;

namespace Oblelor.Admin.Api.Reports
{

    /// <summary>
    /// Lists all employees, enabled or not, for callers with the report permission.
    /// </summary>
    public class AdminApiReportEmployeList : AdminApiBaseJson<Nothing, AdminApiReportEmployeList.ReportEmployeeResponse>
    {
        public AdminApiReportEmployeList() : base(Pos.Shared.Permission.Report, "/admin/employe/list") { }

        public override ReportEmployeeResponse Process(Nothing input)
        {
            return new ReportEmployeeResponse
            {
                Employees = Db.Employees.Find().Select(e => new EmployeeData(e))
            };
        }

        public class ReportEmployeeResponse
        {
            public IEnumerable<EmployeeData> Employees;
        }

        public class EmployeeData
        {
            public bool IsEnable { get; set; }
            public int Id { get; set; }
            public String Name { get; set; }
            public DateTime DateCreated { get; set; }
            public DateTime DateLastConnection { get; set; }

            public EmployeeData(Employee employee)
            {
                Id = employee.Id;
                // Sent as an enabled flag, the inverse of the stored Disabled.
                IsEnable = !employee.Disabled;
                Name = employee.Username;
                DateCreated = employee.DateCreated;
                DateLastConnection = employee.DateLastConnection;
            }
        }
    }
}
