using System;
using System.Collections.Generic;

namespace Oblelor.Database
{
    /// <summary>
    /// Store of the employees.
    /// </summary>
    public interface IDatabaseEmployee
    {
        Employee Get(int id);
        Employee Cache(int id);
        IReadOnlyList<Employee> Find();
        int Upsert(Employee element);
        bool Delete(int id);
        void CacheFlush();
        event Action<Employee, UpdateStatus> OnChanged;
        /// <summary>
        /// Returns a single employee for a user name.
        /// </summary>
        Employee GetByUserName(string name);
        /// <summary>
        /// actifOnly is used as it stands. This is a separate overload from Find().
        /// </summary>
        IReadOnlyList<Employee> Find(bool actifOnly);
    }
}
