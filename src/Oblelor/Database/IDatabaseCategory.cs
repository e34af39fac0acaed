using System;
using System.Collections.Generic;

namespace Oblelor.Database
{
    /// <summary>
    /// Store of the categories (brands, suppliers, customer categories... by type).
    /// </summary>
    public interface IDatabaseCategory
    {
        Pos.Shared.Category Get(int id);
        Pos.Shared.Category Cache(int id);
        IReadOnlyList<Pos.Shared.Category> Find();
        int Upsert(Pos.Shared.Category element);
        bool Delete(int id);
        void CacheFlush();
        event Action<Pos.Shared.Category, UpdateStatus> OnChanged;
        int Count { get; }
        /// <summary>
        /// Returns ids only, for the children of idCategory.
        /// </summary>
        List<int> GetDirectChildrenOf(int idCategory);
        /// <summary>
        /// Categories of one CategoryType, such as brands or suppliers.
        /// </summary>
        IEnumerable<Pos.Shared.Category> FindByType(Pos.Shared.CategoryType categoryType);
        /// <summary>
        /// Returns a list, so several categories may share one e-mail.
        /// </summary>
        List<Pos.Shared.Category> FindByEmail(string email);
    }
}
