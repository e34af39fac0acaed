using System;
using System.Collections.Generic;
using Oblelor.Database;

namespace Oblelor
{
    /// <summary>
    /// Typed access to the attributes of a database, over its attribute store and its cache.
    /// </summary>
    public class DatabaseAttribut
    {
        readonly IDatabaseAttribut _databaseAttribut;

        public DatabaseAttribut(IDatabaseAttribut dbAttribut, IDatabase db)
        {
            _databaseAttribut = dbAttribut;
            Db = db;
        }

        public IDatabase Db { get; }

        public event Action<Attribut, UpdateStatus> OnChanged
        {
            add => _databaseAttribut.OnChanged += value;
            remove => _databaseAttribut.OnChanged -= value;
        }

        public IReadOnlyList<Attribut> Find() => _databaseAttribut.Find();

        public Attribut Get(int idAttribut) => _databaseAttribut.Get(idAttribut);

        /// <summary>
        /// Throws when no attribute has the id.
        /// </summary>
        public Attribut GetNotNull(int idAttribut)
        {
            return Get(idAttribut) ?? throw new OblelorException($"The attribute #{idAttribut} does not exist");
        }

        /// <summary>
        /// Served from the store's cache once read.
        /// </summary>
        public Attribut Cache(int key) => _databaseAttribut.Cache(key);

        public void CacheFlush() => _databaseAttribut.CacheFlush();

        public int Upsert(Attribut attribut) => _databaseAttribut.Upsert(attribut);

        public bool Delete(int idAttribut) => _databaseAttribut.Delete(idAttribut);
    }
}
