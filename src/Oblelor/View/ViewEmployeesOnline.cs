using Oblelor.Database;
using System;
using System.Collections.Generic;
using System.Linq;
using Pos.Shared;

namespace Oblelor.View
{
    /// <summary>
    /// Organize the way to show employees online.  
    /// The interface (CSTHML) is done to show data in a table in three columns:  Store -> Computer -> Online employee list 
    /// </summary>
    public class ViewEmployeesOnline
    {
        public List<ByStore> Stores { get; set; } = new List<ByStore>();

        public ViewEmployeesOnline(IDatabase db, IDatabaseComputer dbComputer, IEnumerable<EmployeeOnline> employeesOnline, Employee currentEmployee)
        {
            // Groups employees by store. A null current employee sees every store.
            foreach (var byStore in employeesOnline.GroupBy(e => e.IdStore, e => e))
            {
                if (currentEmployee == null || currentEmployee.HasAccessToStore(byStore.Key))
                {
                    var store = new ByStore(db.Stores.GetStoreName(byStore.Key));
                    Stores.Add(store);

                    // A set, so a computer shared by several employees appears once.
                    var byComputers = new HashSet<string>();
                    foreach (var e in byStore)
                    {
                        byComputers.UnionWith(e.Computers);
                    }

                    foreach (var comp in byComputers)
                    {
                        // A fingerprint with no matching computer still gets a row, labelled by
                        // the fingerprint, with no IP or version.
                        var computerInDb = dbComputer.GetByFingerPrint(comp);
                        var byComputer = new ByComputer(comp);
                        if (computerInDb != null)
                        {
                            // The POS name replaces the fingerprint label when the POS is found.
                            var pos = Pos.Shared.PointOfSale.Select(computerInDb.IdPos);
                            if (pos != null)
                            {
                                byComputer.Computer = pos.Name;
                            }
                            byComputer.IpAddress = computerInDb.LastIp;
                            byComputer.ComputerName = computerInDb.ComputerName;
                            byComputer.Version = computerInDb.Version;
                        }

                        foreach (var emp in byStore)
                        {
                            var employee = db.Employees.Get(emp.IdEmployee);
                            // An employee is listed under each computer they are punched in on, so
                            // they can appear more than once. Employees no longer found are
                            // skipped.
                            if (employee != null && emp.Computers.Contains(comp))
                            {
                                byComputer.Employees.Add(new EmployeeTime(employee, emp.DatePunchIn));
                            }
                        }

                        // Employees are sorted by username, computers by label, and stores by
                        // name.
                        byComputer.Employees = byComputer.Employees.OrderBy(e => e.Employee).ToList();

                        store.Computers.Add(byComputer);
                    }

                    store.Computers = store.Computers.OrderBy(c => c.Computer).ToList();
                }
            }

            Stores = Stores.OrderBy(s => s.StoreName).ToList();
        }

        public class ByStore
        {
            public string StoreName { get; set; }
            public List<ByComputer> Computers { get; set; } = new List<ByComputer>();

            public ByStore(string name)
            {
                StoreName = name;
            }
        }

        public class ByComputer
        {
            public string Computer { get; set; }
            public string IpAddress { get; set; }
            public string ComputerName { get; set; }
            public string Version { get; set; }
            public List<EmployeeTime> Employees { get; set; } = new List<EmployeeTime>();

            public ByComputer(string computerName)
            {
                Computer = computerName;
            }
        }

        public class EmployeeTime
        {
            public string Employee;
            public DateTime TimePunchIn;

            public EmployeeTime(Employee employee, DateTime timePunchIn)
            {
                Employee = employee.Username;
                TimePunchIn = timePunchIn;
            }
        }
    }
}
