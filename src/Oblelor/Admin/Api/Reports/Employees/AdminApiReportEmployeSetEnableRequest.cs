namespace Oblelor.Admin.Api.Reports.Employees;

public class AdminApiReportEmployeSetEnableRequest
{
	public int IdEmployee { get; set; }

	/// <summary>
	/// True enables the employee, false disables it.
	/// </summary>
	public bool IsEnable { get; set; }
}
