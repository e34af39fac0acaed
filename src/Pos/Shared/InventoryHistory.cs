using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;

namespace Pos.Shared
{
    /// <summary>
    /// Daily inventory of each product in each store over the last days (built from the order
    /// lines by InventoryHistoryExt, saved to a file and sent to the tills). Day 0 is the last day
    /// computed (DateComputed), day 1 the one before, and so on.
    /// </summary>
    [ProtoContract]
    public class InventoryHistory
    {
        [ProtoMember(1)] public DateTime DateComputed { get; set; }

        /// <summary>
        /// Days covered since the history started.
        /// </summary>
        [ProtoMember(2)] public int NbDaysComputed { get; set; }

        /// <summary>
        /// History of each product, by product id.
        /// </summary>
        [ProtoMember(3)] public Dictionary<int, ProductHistory> _productHistory { get; set; } = new Dictionary<int, ProductHistory>();

        /// <summary>
        /// Records the inventory of a product in a store after a line of the current day. A new
        /// product/store starts its past days at the inventory it had before the line.
        /// </summary>
        public void Set(int idProduct, int idStore, decimal qtyAfter, decimal invBefore)
        {
            if (_productHistory == null) _productHistory = new Dictionary<int, ProductHistory>();
            if (!_productHistory.TryGetValue(idProduct, out var product))
                _productHistory[idProduct] = product = new ProductHistory();
            if (!product.TryGetValue(idStore, out var day))
            {
                day = new DayHistory();
                var nbDays = Math.Max(1, Math.Min(NbDaysComputed, InventoryHistoryExt.NbDaysKeep));
                day.Qty = Enumerable.Repeat(invBefore, nbDays).ToList();
                product[idStore] = day;
            }
            if (day.Qty == null || day.Qty.Count == 0)
                day.Qty = new List<decimal> { qtyAfter };
            else
                day.Qty[0] = qtyAfter;
        }

        /// <summary>
        /// The daily inventory of a product summed over the stores (every store when idStores is
        /// null); null when the product has no history there.
        /// </summary>
        public StoreHistory Get(int idProduct, HashSet<int> idStores)
        {
            if (_productHistory == null || !_productHistory.TryGetValue(idProduct, out var product))
                return null;
            StoreHistory result = null;
            foreach (var kv in product)
            {
                if (idStores != null && !idStores.Contains(kv.Key)) continue;
                result += new StoreHistory { Qty = kv.Value.Qty?.ToArray() ?? new decimal[0] };
            }
            return result;
        }

        /// <summary>
        /// Inventory of one product in one store, one value a day (day 0 the most recent).
        /// </summary>
        [ProtoContract]
        public class DayHistory
        {
            [ProtoMember(1)] public List<decimal> Qty { get; set; } = new List<decimal>();

            /// <summary>
            /// Starts a new day with the inventory of the last one, keeping nbDaysKeep days.
            /// </summary>
            public void Shift(int nbDaysKeep)
            {
                if (Qty == null) Qty = new List<decimal>();
                Qty.Insert(0, Qty.Count > 0 ? Qty[0] : 0m);
                if (Qty.Count > nbDaysKeep)
                    Qty.RemoveRange(nbDaysKeep, Qty.Count - nbDaysKeep);
            }
        }

        /// <summary>
        /// History of one product, by store id.
        /// </summary>
        public class ProductHistory : Dictionary<int, DayHistory>
        {
        }

        /// <summary>
        /// Daily inventory summed over products and stores (day 0 the most recent).
        /// </summary>
        [ProtoContract]
        public class StoreHistory
        {
            [ProtoMember(1)] public decimal[] Qty { get; set; }

            public static StoreHistory operator +(StoreHistory a, StoreHistory b)
            {
                if (a == null) return b;
                if (b == null) return a;
                var qa = a.Qty ?? new decimal[0];
                var qb = b.Qty ?? new decimal[0];
                var sum = new decimal[Math.Max(qa.Length, qb.Length)];
                for (int i = 0; i < sum.Length; i++)
                {
                    // A shorter history holds its oldest value for the days before it.
                    var va = qa.Length == 0 ? 0 : qa[Math.Min(i, qa.Length - 1)];
                    var vb = qb.Length == 0 ? 0 : qb[Math.Min(i, qb.Length - 1)];
                    sum[i] = va + vb;
                }
                return new StoreHistory { Qty = sum };
            }
        }
    }
}
