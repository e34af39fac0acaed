using System.Collections.Generic;
using System.Linq;
using Oblelor.Database;

namespace Oblelor
{
    /// <summary>
    /// Typed access to the stores (shops) of a database, over its store store and its cache.
    /// </summary>
    public class DatabaseStore
    {
        readonly IDatabaseStore _databaseStore;
        readonly IDatabase _db;

        public DatabaseStore(IDatabaseStore dbStore, IDatabase db)
        {
            _databaseStore = dbStore;
            _db = db;
        }

        public IEnumerable<Store> Find() => _databaseStore.Find();

        /// <summary>
        /// The enabled stores, in id order.
        /// </summary>
        public List<Store> ActiveStores => _databaseStore.Find().Where(s => s.Enable).OrderBy(s => s.Id).ToList();

        public bool IsMultipleStore => ActiveStores.Count > 1;

        /// <summary>
        /// True when at least one active store ships by mail.
        /// </summary>
        public bool CanShipByMail() => ActiveStores.Any(s => s.ShipByMail);

        public Store Get(int idStore) => _databaseStore.Cache(idStore);

        /// <summary>
        /// Throws when no store has the id.
        /// </summary>
        public Store GetNotNull(int idStore)
        {
            return Get(idStore) ?? throw new OblelorException($"The store #{idStore} does not exist");
        }

        /// <summary>
        /// Empty when no store has the id.
        /// </summary>
        public string GetStoreName(int idStore) => Get(idStore)?.Name ?? string.Empty;

        /// <summary>
        /// The store's name, or the company name when the store has none.
        /// </summary>
        public string StoreNameOrCompanyName(int idStore)
        {
            var name = GetStoreName(idStore);
            return string.IsNullOrWhiteSpace(name) ? _db.Settings.Name : name;
        }

        public int Upsert(Store store) => _databaseStore.Upsert(store);

        public bool Delete(int idStore) => _databaseStore.Delete(idStore);
    }
}
