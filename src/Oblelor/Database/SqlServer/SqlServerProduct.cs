using Oblelor;
using Oblelor.Database;
using Oblelor.Database.SqlServer;
using Oblelor.Models;
using Microsoft.Extensions.Caching.Memory;
using Pos.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using ProtoBuf;
using Oblelor.Com;

namespace Oblelor.Database.SqlServer
{
    public class SqlServerProduct : DatabaseWithBroadcast<IProduct>, IDatabaseProduct
    {
        public const string SqlTable = "products";

        public SqlServerProduct(IBroadcaster broadcaster, IDatabase db) : base(new SqlServerProductBase(SqlTable, db), broadcaster)
        {
        }

        public IList<IProduct> GetProductsSameGroup(string key)
        {
            var groupOf = DatabaseInterface.GetGroupOf(key);
            if (groupOf == null) return null;
            return groupOf.Cast<IProduct>().ToList();
        }


       

        public event Action<IProduct, UpdateStatus> OnProductChanged;


        /// <summary>
        /// The status is chosen before saving, because the save sets a new product's Id. IsDeleted
        /// is checked only for existing products. The cast fails for IProduct implementations other
        /// than Product.
        /// </summary>
        public int Save(IProduct product, SqlConnection cnTransaction = null, SqlTransaction trans = null)
        {
            var e = UpdateStatus.Updated;
            if (product.Id == 0)
                e = UpdateStatus.Created;
            else if (product.IsDeleted)
                e = UpdateStatus.Deleted;
            var res = ((Product)product).SaveSqlServer(cnTransaction, trans);
            RaiseEventOnProductChanged(product, e);
            return res;
        }

        public void RaiseEventOnProductChanged(IProduct element, UpdateStatus status)
        {
            // This is separate from the base OnChanged events, and raised only by Save.
            OnProductChanged?.Invoke(element, status);
        }
    }
}
