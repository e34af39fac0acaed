using System;
using System.Collections.Generic;

namespace Oblelor.Database
{
    /// <summary>
    /// Store of the till quick-select pages.
    /// </summary>
    public interface IDatabaseQuickSelectPage
    {
        Models.QuickSelectPage Get(int id);
        Models.QuickSelectPage Cache(int id);
        IReadOnlyList<Models.QuickSelectPage> Find();
        int Upsert(Models.QuickSelectPage element);
        bool Delete(int id);
        void CacheFlush();
        /// <summary>
        /// Subscribers receive the page written and its UpdateStatus.
        /// </summary>
        event Action<Models.QuickSelectPage, UpdateStatus> OnChanged;
    }
}
