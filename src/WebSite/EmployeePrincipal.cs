using Pos.Shared;
using System;

namespace WebSite {
  public class EmployeePrincipal 
    :
    System.Security.Principal.IPrincipal
              {
    public readonly Oblelor.Employee Employee;
    System.Security.Principal.GenericIdentity _genericIdentity;
    public EmployeePrincipal(Oblelor.Employee employee) {
      this.Employee = employee;
    }
    public bool IsInRole(string role) {
      if (Employee==null) {
        return false;
      }
      // The role string must match a Permission name exactly; Enum.Parse throws on an unknown
      // name.
      return Employee.HasPermission((Permission)Enum.Parse(typeof(Permission), role));
    }

    public System.Security.Principal.IIdentity Identity {
      get { 
        if (_genericIdentity==null) {
          // Without an employee the identity has an empty name.
          _genericIdentity = new System.Security.Principal.GenericIdentity(Employee?.Username ?? string.Empty);
        }
        return _genericIdentity;
      }
    }
  }
}
