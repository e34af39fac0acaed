using System;
using Oblelor.Database;
using Oblelor.Management;
using Pos.Shared;

namespace Oblelor
{
    /// <summary>
    /// One company database: its typed stores, settings and scheduler.
    /// </summary>
    public interface IDatabase
    {
        DatabaseAttribut Attributs { get; }
        DatabaseCategory Categories { get; }
        DatabaseCustomer Customers { get; }
        DatabaseEmployee Employees { get; }
        DatabaseEmployeeOnline EmployeeOnline { get; }
        DatabaseSticker Stickers { get; }
        DatabaseStore Stores { get; }
        IDatabaseGroup Groups { get; }
        IDatabaseProduct Products { get; }
        IDatabaseSpecification Specifications { get; }
        CachingPrice CachingPrice { get; }
        ISettings Settings { get; }
        Scheduler Scheduler { get; }

        /// <summary>
        /// Archives a deleted object (type, id, JSON data, date).
        /// </summary>
        void DeleteObject(DeletedObjectRaw obj);

        /// <summary>
        /// Raised by RaiseOnPromotionChanged when a promotion was saved.
        /// </summary>
        event Action OnPromotionChanged;
        void RaiseOnPromotionChanged();
    }
}
