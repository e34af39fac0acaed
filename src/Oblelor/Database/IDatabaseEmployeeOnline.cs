/*
 * Declares the store of punched-in employees: reads by id directly or through a cache, full
 * listing, writes, deletes, cache flushing and a change event.
 */
using System;
using System.Collections.Generic;

namespace Oblelor.Database
{
    /// <summary>
    /// Store of the employees currently punched in.
    /// </summary>
    public interface IDatabaseEmployeeOnline
    {
        EmployeeOnline Get(int id);
        EmployeeOnline Cache(int id);
        IReadOnlyList<EmployeeOnline> Find();
        int Upsert(EmployeeOnline element);
        bool Delete(int id);
        void CacheFlush();
        event Action<EmployeeOnline, UpdateStatus> OnChanged;
    }
}
