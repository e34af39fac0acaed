using System;
using System.Collections.Generic;
using System.Linq;
using Oblelor.Database;
using Pos.Shared;

namespace Oblelor
{
    /// <summary>
    /// The employees currently punched in, one record per employee with the store and the
    /// computers they punched in from, over the EmployeeOnline store.
    /// </summary>
    public class DatabaseEmployeeOnline
    {
        readonly IDatabaseEmployeeOnline _databaseEmployeeOnline;

        public DatabaseEmployeeOnline(IDatabaseEmployeeOnline dbEmployeeOnline)
        {
            _databaseEmployeeOnline = dbEmployeeOnline;
        }

        public IReadOnlyList<EmployeeOnline> Find() => _databaseEmployeeOnline.Find();

        /// <summary>
        /// The record of the employee, or null when not punched in.
        /// </summary>
        public EmployeeOnline GetByEmployee(int idEmployee)
        {
            return _databaseEmployeeOnline.Find().FirstOrDefault(e => e.IdEmployee == idEmployee);
        }

        /// <summary>
        /// Punches the employee in at the store from the computer: creates the record on the first
        /// punch, otherwise adds the computer to it.
        /// </summary>
        public EmployeeOnline Punch(Employee employee, int idStore, string computer)
        {
            var online = GetByEmployee(employee.Id);
            if (online == null)
            {
                online = new EmployeeOnline
                {
                    IdEmployee = employee.Id,
                    IdStore = idStore,
                    DatePunchIn = DateTime.UtcNow,
                };
            }
            if (online.Computers == null)
                online.Computers = new List<string>();
            if (!online.Computers.Contains(computer))
                online.Computers.Add(computer);
            _databaseEmployeeOnline.Upsert(online);
            return online;
        }

        /// <summary>
        /// Removes the computer from the employee's record, and the record once no computer is
        /// left. False when the employee was not punched in on that computer.
        /// </summary>
        public bool PunchOut(int idEmployee, string computer)
        {
            var online = GetByEmployee(idEmployee);
            if (online?.Computers == null || !online.Computers.Remove(computer)) return false;
            if (online.Computers.Count > 0)
                _databaseEmployeeOnline.Upsert(online);
            else
                _databaseEmployeeOnline.Delete(online.Id);
            return true;
        }

        /// <summary>
        /// Removes the employee's record whatever the computers. False when not punched in.
        /// </summary>
        public bool PunchOutAllComputers(int idEmployee)
        {
            var online = GetByEmployee(idEmployee);
            if (online == null) return false;
            return _databaseEmployeeOnline.Delete(online.Id);
        }

        /// <summary>
        /// Punches out every employee (nightly task).
        /// </summary>
        public void PunchOutEveryone()
        {
            foreach (var online in _databaseEmployeeOnline.Find().ToList())
                _databaseEmployeeOnline.Delete(online.Id);
        }
    }
}
