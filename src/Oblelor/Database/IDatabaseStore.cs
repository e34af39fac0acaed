using System;
using System.Collections.Generic;

namespace Oblelor.Database
{
    /// <summary>
    /// Store of the shops (stores).
    /// </summary>
    public interface IDatabaseStore
    {
        Store Get(int id);
        Store Cache(int id);
        IReadOnlyList<Store> Find();
        int Upsert(Store element);
        bool Delete(int id);
        void CacheFlush();
        event Action<Store, UpdateStatus> OnChanged;
        /// <summary>
        /// Number of stores.
        /// </summary>
        int Count { get; }
    }
}
