using System;
using Oblelor.Api;
using Pos.Shared;

namespace Oblelor.Admin.Api.Reports.Employees;

public class AdminApiEmployeeCreate : AdminApiBaseJson<AdminApiEmployeeCreate.EmployeeCreateRequest, int>
{
    public class EmployeeCreateRequest
    {
        public string Username { get; set; }

        public string Password { get; set; }

        public int Permissions { get; set; }
    }

    public AdminApiEmployeeCreate()
        : base(Permission.Employee, "/admin/employe/create")
    {
    }

    /// <summary>
    /// Username and password must be non-blank and the username unused. The permissions integer is
    /// cast directly to Permission. The value from Upsert is returned.
    /// </summary>
    public override int Process(EmployeeCreateRequest input)
    {
        if (string.IsNullOrWhiteSpace(input.Username))
        {
            throw new ArgumentNullException("Username");
        }
        if (string.IsNullOrWhiteSpace(input.Password))
        {
            throw new ArgumentNullException("Password");
        }
        if (Db.Employees.GetByUserName(input.Username) != null)
        {
            throw new OblelorException("EmployeeAlreadyExistWithTheUsername", "There is already an employee with the username '" + input.Username + "'.");
        }
        Employee employee = new Employee();
        employee.Username = input.Username;
        employee.SetPassword(input.Password);
        employee.Permissions = (Permission)input.Permissions;
        return Db.Employees.Upsert(employee);
    }
}
