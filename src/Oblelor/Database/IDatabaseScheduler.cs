using System;
using System.Collections.Generic;

namespace Oblelor.Database
{
    /// <summary>
    /// The queue of timed work items.
    /// </summary>
    public interface IDatabaseScheduler
    {
        /// <summary>
        /// Ids here are long, unlike the int ids of the other stores.
        /// </summary>
        long Add(ScheduleItem item);
        bool Delete(long id);
        /// <summary>
        /// Removes by item name and returns no result.
        /// </summary>
        void Delete(string schedulerItemName);
        List<ScheduleItem> FindUtil(DateTime date);
        bool IsExist(string name);
        ScheduleItem GetNext(string schedulerItemName);
    }
}
