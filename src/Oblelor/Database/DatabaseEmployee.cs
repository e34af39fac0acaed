using System.Collections.Generic;

namespace Oblelor.Database
{
    /// <summary>
    /// Typed access to the employees of a database, over its employee store.
    /// </summary>
    public class DatabaseEmployee
    {
        readonly IDatabaseEmployee _databaseEmployee;

        public DatabaseEmployee(IDatabaseEmployee dbEmployee)
        {
            _databaseEmployee = dbEmployee;
        }

        public IReadOnlyList<Employee> Find() => _databaseEmployee.Find();

        /// <summary>
        /// The employees not disabled, read from the database.
        /// </summary>
        public IEnumerable<Employee> FindActive() => _databaseEmployee.Find(true);

        public Employee Get(int idEmployee) => _databaseEmployee.Get(idEmployee);

        /// <summary>
        /// Null for a blank or unknown user name.
        /// </summary>
        public Employee GetByUserName(string userName) => _databaseEmployee.GetByUserName(userName);

        /// <summary>
        /// Inserts a new employee (id 0) or updates it; returns its id.
        /// </summary>
        public int Upsert(Employee employee) => _databaseEmployee.Upsert(employee);

        public bool Delete(int idEmployee) => _databaseEmployee.Delete(idEmployee);
    }
}
