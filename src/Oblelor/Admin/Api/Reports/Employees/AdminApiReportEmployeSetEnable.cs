using Oblelor.Api;
using Pos.Shared;

namespace Oblelor.Admin.Api.Reports.Employees;

public class AdminApiReportEmployeSetEnable : AdminApiBaseJson<AdminApiReportEmployeSetEnableRequest, bool>
{
    public AdminApiReportEmployeSetEnable()
        : base(Permission.Employee, "/admin/employe/enable")
    {
    }

    public override bool Process(AdminApiReportEmployeSetEnableRequest request)
    {
        Employee employee = Db.Employees.Get(request.IdEmployee);
        if (employee == null)
        {
            // An unknown id throws rather than returning false.
            throw new OblelorException("EmployeeNotFound", $"No employee found with id {request.IdEmployee}");
        }
        // If the employee is already in the requested state, returns false without saving. True
        // means the employee was changed.
        if (employee.Disabled != request.IsEnable)
        {
            return false;
        }
        employee.Disabled = !request.IsEnable;
        Db.Employees.Upsert(employee);
        return true;
    }
}
