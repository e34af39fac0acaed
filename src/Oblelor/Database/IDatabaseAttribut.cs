using System;
using System.Collections.Generic;

namespace Oblelor.Database
{
    /// <summary>
    /// Store of the product attributes.
    /// </summary>
    public interface IDatabaseAttribut
    {
        Attribut Get(int id);
        Attribut Cache(int id);
        IReadOnlyList<Attribut> Find();
        int Upsert(Attribut element);
        bool Delete(int id);
        void CacheFlush();
        /// <summary>
        /// Subscribers receive the attribute written and its UpdateStatus.
        /// </summary>
        event Action<Attribut, UpdateStatus> OnChanged;
        int Count { get; }
    }
}
