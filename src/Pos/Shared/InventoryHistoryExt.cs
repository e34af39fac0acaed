using Oblelor;
using Oblelor.Database;
using WebSite;
using Pos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.IO;
using Oblelor.Models;

namespace Pos.Shared
{
    public static class InventoryHistoryExt
    {
        /// <summary>
        /// About two years of daily history is kept per product and store.
        /// </summary>
        public const int NbDaysKeep = 732;

        private static object Lock = new object();

        public static InventoryHistory Load(bool update)
        {
            lock (Lock)
            {
                var ih = Load();
                if (update)
                {
                    ParseInventory(ih, true);
                }
                return ih;
            }
        }

        public static InventoryHistory Load()
        {
            lock (Lock)
            {
                if (File.Exists(FullPath))
                {
                    try
                    {
                        using (var fs = new FileStream(FullPath, FileMode.Open))
                        {
                            return ProtoBuf.Serializer.Deserialize<InventoryHistory>(fs);
                        }
                    }
                    catch (Exception)
                    {
                        // An unreadable file is deleted and an empty history returned, so the next
                        // parse rebuilds it from scratch.
                        Delete();
                    }
                }
                return new InventoryHistory();
            }
        }

        public static void Delete()
        {
            File.Delete(FullPath);
        }

        public static InventoryHistory.StoreHistory Get(this InventoryHistory ih, IEnumerable<int> idProducts, HashSet<int> idStores)
        {
            InventoryHistory.StoreHistory result = null;
            foreach (var id in idProducts)
            {
                // Starts from null and relies on the StoreHistory + operator to sum product
                // histories.
                result += ih.Get(id, idStores);
            }
            return result;
        }

        public static void ShiftDay(this InventoryHistory ih, DateTime newDate)
        {
            if (newDate == ih.DateComputed)
                return;
            if (ih.NbDaysComputed == 0)
                ih.NbDaysComputed = 1;

            // A first shift from an unset date moves no days; a date before the last one throws.
            var nbDaysFromLastDay = ih.DateComputed == DateTime.MinValue ? 0 : (int)newDate.Subtract(ih.DateComputed).TotalDays;
            if (nbDaysFromLastDay < 0)
                throw new OblelorException("Shit of date invalid");

            ih.DateComputed = newDate;
            for (int i = 0; i < nbDaysFromLastDay; i++)
            {
                ih.ShiftDay();
            }
        }

        public static void ShiftDay(this InventoryHistory ih)
        {
            ih.NbDaysComputed++;
            foreach (var hs in ih._productHistory.Values)
                foreach (var h in hs.Values)
                    h.Shift(NbDaysKeep);
        }

        public static void ParseInventory(this InventoryHistory ih, bool save = true)
        {
            if (ih.DateComputed == DateTime.MinValue)
                ih.DateComputed = DateTime.Today.AddDays(-NbDaysKeep);

            HashSet<int> ok = new HashSet<int>();
            HashSet<int> removed = new HashSet<int>();
            using (var connection = Sql.GetConnection())
            {
                var query = string.Format(
@"SELECT idproduct, invBefore, qty, {0}, idstore, [order].type
FROM [OrderLine] (nolock) 
inner join[order] (nolock) on[order].id = [orderline].idorder 
where  {1} > @pDate and [type] != {2}
order by {3}, orderline.id ", "DateCreated", "DateCreated", 16, "DateCreated");
                var command = new SqlCommand(query, connection);
                command.Parameters.Add("@pDate", System.Data.SqlDbType.DateTime).Value = ih.DateComputed;
                command.CommandTimeout = 0;
                using (var dr = command.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        var idProduct = Sql.DbNullToInt(dr["idProduct"]);
                        // Products found missing or non inventory are remembered so they are
                        // looked up only once.
                        if (idProduct != 0 && !removed.Contains(idProduct))
                        {
                            if (!ok.Contains(idProduct))
                            {
                                var prod = Product.Cache(idProduct);
                                if (prod == null || prod.Type == ProductType.NonInventoryProduct)
                                {
                                    removed.Add(idProduct);
                                    continue;
                                }
                                ok.Add(idProduct);
                            }
                            var date = Sql.DbNullToDateTime(dr["DateCreated"]);
                            // Rows come ordered by date, so each shift only moves forward and
                            // never throws.
                            ih.ShiftDay(date.Date);
                            var invBefore = Sql.DbNullToDecimal(dr["invBefore"]);

                            var diff = Sql.DbNullToDecimal(dr["qty"]);
                            // We can't read the TYPE_INTERNET_ASSEMBLATION qty... 
                            if (Sql.DbNullToInt(dr["type"]) == 64)
                                diff = 0;
                            // Quantity after the line is inventory before minus the line quantity,
                            // e.g. 10 before and 3 sold leaves 7.
                            var qtyAfter = invBefore - diff;
                            // Ne pas utiliser InventoryHistory.Add() car ca fait une erreur si on ajoute 2 fois le mm 
                            ih.Set(idProduct, Sql.DbNullToInt(dr["idStore"]), qtyAfter, invBefore);
                        }
                    }
                }
            }
            // Brings the history up to today even when no lines were read, before it is saved.
            ih.ShiftDay(DateTime.Today);
            if (save)
                Save(ih);
        }

        #region Files

        private static string FullPath { get { return Util.GetFullPath(FileName); } }

        public static string FileName { get { return "InventoryHistory-" + Sql.DatabaseName + ".bin"; } }

        private static void Save(InventoryHistory ih)
        {
            using (var fs = new FileStream(FullPath, FileMode.Create))
            {
                ProtoBuf.Serializer.Serialize(fs, ih);
                fs.Close();
            }
        }

        #endregion
    }
}
