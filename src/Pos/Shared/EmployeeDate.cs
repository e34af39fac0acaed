using System.Runtime.Serialization;
using System;

namespace Pos.Shared
{
	/// <summary>
	/// Employee name with the local time of construction.
	/// </summary>
	[DataContract]
	public class EmployeeDate
	{
		public EmployeeDate()
		{
		}

		public EmployeeDate(string employee)
		{
			Employee = employee;
			Date = DateTime.Now;
		}

		[DataMember(Order = 1)] public string Employee;
		[DataMember(Order = 2)] public DateTime Date;
	}
}
