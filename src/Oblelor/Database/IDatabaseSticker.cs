using System;
using System.Collections.Generic;

namespace Oblelor.Database
{
    /// <summary>
    /// Store of the sticker (label) layouts.
    /// </summary>
    public interface IDatabaseSticker
    {
        Models.Sticker Get(int id);
        Models.Sticker Cache(int id);
        IReadOnlyList<Models.Sticker> Find();
        int Upsert(Models.Sticker element);
        bool Delete(int id);
        void CacheFlush();
        /// <summary>
        /// Subscribers receive the sticker written and its UpdateStatus.
        /// </summary>
        event Action<Models.Sticker, UpdateStatus> OnChanged;
    }
}
