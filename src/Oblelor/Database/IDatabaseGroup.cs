using System;
using System.Collections.Generic;

namespace Oblelor.Database
{
    /// <summary>
    /// Store of the customer groups.
    /// </summary>
    public interface IDatabaseGroup
    {
        Pos.Shared.Group Get(int id);
        Pos.Shared.Group Cache(int id);
        IReadOnlyList<Pos.Shared.Group> Find();
        int Upsert(Pos.Shared.Group element);
        bool Delete(int id);
        void CacheFlush();
        /// <summary>
        /// Subscribers receive the group written and its UpdateStatus.
        /// </summary>
        event Action<Pos.Shared.Group, UpdateStatus> OnChanged;
    }
}
