using System;
using System.Collections.Generic;

namespace Oblelor.Database
{
    /// <summary>
    /// Store of the employees' punches.
    /// </summary>
    public interface IDatabasePunch
    {
        Pos.Shared.Punch Get(int id);
        Pos.Shared.Punch Cache(int id);
        IReadOnlyList<Pos.Shared.Punch> Find();
        int Upsert(Pos.Shared.Punch element);
        bool Delete(int id);
        void CacheFlush();
        event Action<Pos.Shared.Punch, UpdateStatus> OnChanged;
        /// <summary>
        /// from and to bound the punches of one employee.
        /// </summary>
        List<Pos.Shared.Punch> FindByEmployee(int idEmployee, DateTime from, DateTime to);
        /// <summary>
        /// Same range, over several stores at once.
        /// </summary>
        List<Pos.Shared.Punch> FindByStores(IEnumerable<int> idStores, DateTime from, DateTime to);
        /// <summary>
        /// Same range, across all employees and stores.
        /// </summary>
        List<Pos.Shared.Punch> FindByDate(DateTime from, DateTime to);
    }
}
