using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Pos.Shared;

namespace Oblelor.Database
{
    /// <summary>
    /// Store of the products.
    /// </summary>
    public interface IDatabaseProduct
    {
        IProduct Get(int id);
        IProduct Cache(int id);
        IReadOnlyList<IProduct> Find();
        int Upsert(IProduct element);
        bool Delete(int id);
        void CacheFlush();
        event Action<IProduct, UpdateStatus> OnChanged;
        IList<IProduct> GetProductsSameGroup(string key);
        /// <summary>
        /// This is a separate event from OnChanged. RaiseEventOnProductChanged lets callers raise
        /// it.
        /// </summary>
        event Action<IProduct, UpdateStatus> OnProductChanged;
        /// <summary>
        /// The optional connection and transaction let a caller run the save inside its own SQL
        /// transaction.
        /// </summary>
        int Save(IProduct product, SqlConnection cnTransaction = null, SqlTransaction trans = null);
        void RaiseEventOnProductChanged(IProduct element, UpdateStatus status);
    }
}
