using System;
using System.Collections.Generic;
using Oblelor.Database;
using Pos.Shared;

namespace Oblelor
{
    /// <summary>
    /// Typed access to the categories of a database (brands, suppliers and other category types
    /// included), over its category store and its cache.
    /// </summary>
    public class DatabaseCategory
    {
        readonly IDatabaseCategory _databaseCategory;

        public DatabaseCategory(IDatabaseCategory dbCategory, IDatabase db)
        {
            _databaseCategory = dbCategory;
            Db = db;
        }

        public IDatabase Db { get; }

        public event Action<Category, UpdateStatus> OnChanged
        {
            add => _databaseCategory.OnChanged += value;
            remove => _databaseCategory.OnChanged -= value;
        }

        public IReadOnlyList<Category> Find() => _databaseCategory.Find();

        public IEnumerable<Category> FindByType(CategoryType type) => _databaseCategory.FindByType(type);

        /// <summary>
        /// Served from the store's cache once read; null when no category has the id.
        /// </summary>
        public Category Get(int idCategory) => _databaseCategory.Cache(idCategory);

        /// <summary>
        /// Throws when no category has the id.
        /// </summary>
        public Category GetNotNull(int idCategory)
        {
            return Get(idCategory) ?? throw new OblelorException($"The category #{idCategory} does not exist");
        }

        public Category GetRoot() => Get(Category.RootId);

        public void CacheFlush() => _databaseCategory.CacheFlush();

        public int Upsert(Category category) => _databaseCategory.Upsert(category);

        public bool Delete(int idCategory) => _databaseCategory.Delete(idCategory);
    }
}
