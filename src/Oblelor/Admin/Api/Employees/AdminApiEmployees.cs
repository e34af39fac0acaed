using System.Collections.Generic;
using System.Linq;
using Oblelor.Api;
using Pos.Shared;

namespace Oblelor.Admin.Api.Employees;

/// <summary>
/// Only employees returned by FindActive, as id and username. Needs the Report permission.
/// </summary>
public class AdminApiEmployees : AdminApiBaseJson<Nothing, IEnumerable<AdminApiEmployees.EmployeeIdAndName>>
{
    public class EmployeeIdAndName
    {
        public int Id { get; set; }

        public string Username { get; set; }

        public EmployeeIdAndName(int id, string username)
        {
            Id = id;
            Username = username;
        }
    }

    public AdminApiEmployees()
        : base(Permission.Report, "/admin/api/employees")
    {
    }

    public override IEnumerable<EmployeeIdAndName> Process(Nothing input)
    {
        // The sort is on Username, the same value that is returned.
        return from e in Db.Employees.FindActive()
               orderby e.Username
               select new EmployeeIdAndName(e.Id, e.Username);
    }
}
