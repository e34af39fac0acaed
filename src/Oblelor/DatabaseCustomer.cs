using System;
using System.Collections.Generic;
using Oblelor.Database.SqlServer;
using Oblelor.Models;
using Pos.Shared;

namespace Oblelor
{
    /// <summary>
    /// Typed access to the customers of a database, over the customer table and its cache, with
    /// the write events the modules subscribe to (MailChimp sync, credit property).
    /// </summary>
    public class DatabaseCustomer
    {
        readonly SqlServerCustomer _databaseCustomer;

        public event Action<Customer> OnUpserting;
        public event Action<Customer> OnInserted;
        public event Action<Customer, Customer> OnUpdatedWithPrevious;
        public event Action<IStandardObject> OnDeleted;

        public DatabaseCustomer(SqlServerCustomer dbCustomer)
        {
            _databaseCustomer = dbCustomer;
            _databaseCustomer.OnUpserting += c => OnUpserting?.Invoke(c);
            _databaseCustomer.OnInserted += c => OnInserted?.Invoke(c);
            _databaseCustomer.OnUpdatedWithPrevious += (c, previous) => OnUpdatedWithPrevious?.Invoke(c, previous);
            _databaseCustomer.OnDeleted += c => OnDeleted?.Invoke(c);
        }

        public IReadOnlyList<Customer> Find() => _databaseCustomer.Find();

        public IReadOnlyList<Customer> FindModifiedSince(DateTime lastExport) => _databaseCustomer.FindModifiedSince(lastExport);

        /// <summary>
        /// Null when no customer has the id.
        /// </summary>
        public Customer Get(int idCustomer) => idCustomer == 0 ? null : _databaseCustomer.Cache(idCustomer);

        /// <summary>
        /// Throws when no customer has the id.
        /// </summary>
        public Customer GetNotNull(int id)
        {
            return Get(id) ?? throw new OblelorException($"The customer #{id} does not exist");
        }

        public Customer GetByEmail(string email) => _databaseCustomer.GetByEmail(email);

        /// <summary>
        /// Empty when no customer has the id.
        /// </summary>
        public string GetName(int idCustomer) => Get(idCustomer)?.Name ?? string.Empty;

        /// <summary>
        /// Inserts a new customer (id 0) or updates it.
        /// </summary>
        public void Save(Customer customer) => _databaseCustomer.Upsert(customer);

        public bool Delete(int idCustomer) => _databaseCustomer.Delete(idCustomer);
    }
}
