using Oblelor;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Pos.Shared;
using WebSite;
using static WebSite.Sql;
using static Pos.Shared.SupplierOrderStatus;

namespace Pos.Shared
{
    /// <summary>
    /// Subclass of SupplierOrder on the wire as protobuf tag 100; that tag must stay unused by
    /// DataMember orders here and must never be reassigned.
    /// </summary>
    [ProtoBuf.ProtoInclude(100, typeof(SupplierOrderItem))]
    [DataContract]
    public class SupplierOrder : BaseObj, IProtoBufSerializable
    {
        /// <summary>
        /// DataMember Order values are the protobuf field numbers; changing one breaks reading rows
        /// already stored in the Data column.
        /// </summary>
        [DataMember(Order = 1)]
        public int Id { get; set; }

        [DataMember(Order = 2)]
        public SupplierOrderStatus Status { get; set; }

        [DataMember(Order = 3)]
        public DateTime DatePlaced { get; set; }

        [DataMember(Order = 4)]
        public DateTime DateExpected { get; set; }

        /// <summary>
        /// Order notes
        /// </summary>
        [DataMember(Order = 5)]
        public string Notes { get; set; }

        /// <summary>
        /// Store placing the order to the supplier
        /// </summary>
        [DataMember(Order = 6)]
        public int IdStore { get; set; }

        /// <summary>
        /// True only when SplitOnDeliveryToOtherStores holds at least one store; null and empty
        /// both read as false.
        /// </summary>
        public bool SplitOnDelivery
        {
            get
            {
               return this.SplitOnDeliveryToOtherStores != null && this.SplitOnDeliveryToOtherStores.Count > 0;

            }
        }
        [DataMember(Order = 10)]
        public HashSet<int> SplitOnDeliveryToOtherStores { get; set; }

        [DataMember(Order = 9)]
        public int IdSupplier { get; set; }

        /// <summary>
        /// Decides in Save whether each product's availability date becomes DateExpected or is
        /// cleared to DateTime.MinValue.
        /// </summary>
        [DataMember(Order = 12, EmitDefaultValue = false)]
        public bool SupplierOrderSetDateAvailable { get; set; }

        [DataMember(Order = 8)]
        public List<SupplierOrderItem> Items { get; set; } = new List<SupplierOrderItem>();

        [DataMember(Order = 13)]
        public string Link { get; set; }

        /// <summary>
        /// Email fournisseur
        /// </summary>
        [DataMember(Order = 14)]
        public bool SendEmail { get; set; }


        /// <summary>
        /// Null when Link is blank or not an absolute URI, so callers must check before use.
        /// </summary>
        public Uri UriLink
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(this.Link) && System.Uri.TryCreate(this.Link, UriKind.Absolute, out var r))
                    return r;
                return null;

            }
        }

        [DataMember(Order = 99)]
        public bool IsDeleted { get; set; }

        public ObjectType ObjType => ObjectType.SupplierOrder;

        public static SupplierOrder Deserialize(byte[] data)
        {
            return ProtoBuf.Serializer.Deserialize<SupplierOrder>(new MemoryStream(data));
        }

        public const string SqlTableName = "SupplierOrders"; 
        /// <summary>
        /// Returns null when no row has this Id.
        /// </summary>
        public static SupplierOrder Select(int id)
        {
            using (var cn = WebSite.Sql.GetConnection())
            {
                var cm = new SqlCommand("select Data from SupplierOrders (nolock) where Id = @pId", cn);
                cm.Parameters.Add("@pId", System.Data.SqlDbType.Int).Value = id;
                using (var dr = cm.ExecuteReader())
                    if (dr.Read())
                        return Deserialize(dr[0] as byte[]);
            }
            return null;
        }

        public static IEnumerable<SupplierOrder> FindAll()
        {
            var ar = new List<SupplierOrder>();
            using (var cn = WebSite.Sql.GetConnection())
            {
                var cm = new SqlCommand("select Data from SupplierOrders (nolock)", cn);
                using (var dr = cm.ExecuteReader())
                    while (dr.Read())
                        ar.Add(Deserialize(dr[0] as byte[]));
            }
            return ar;
        }

        /// <summary>
        /// Zero-quantity items clear their product's availability date before anything else,
        /// because they are dropped from the order further down and would otherwise keep a stale
        /// date.
        /// </summary>
        public void Save(SqlConnection cnTransaction = null, SqlTransaction trans = null)
        {
            foreach (var item in this.Items)
            {
                if (item.Qty == 0)
                {
                    var product = Product.Cache(item.IdProduct);
                    if (product != null && product.DateAvailableAt != DateTime.MinValue)
                    {
                        product.DateAvailableAt = DateTime.MinValue;
                        product.Save();
                    }
                }
            }

            // An order whose items are all fully received is deleted instead of saved; an empty
            // Items list also passes TrueForAll and deletes the order.
            if (this.Items.TrueForAll(i => i.QtyRemaining == 0))
                this.IsDeleted = true;

            if (this.IsDeleted)
            {
                this.Delete(cnTransaction, trans);
                return;
            }
            // Removed only after the delete check, so zero-quantity lines never reach the stored
            // row.
            this.Items.RemoveAll(i => i.Qty == 0);


            // When a connection is passed in, the caller owns it and it is not disposed here; only
            // a connection opened here is disposed.
            var cn = cnTransaction;

            if (cnTransaction == null)
                cn = WebSite.Sql.GetConnection();
            try
            {

                // Delete then insert acts as an upsert keyed on Id; with a transaction passed both
                // statements share it.
                var cm = new SqlCommand($"delete from SupplierOrders where Id = @pId; insert into SupplierOrders (Id, Status, IdStore, Data) \r\nvalues (@pId, @pStatus, @pIdStore, @pData)", cn);
                cm.Parameters.Add("@pId", System.Data.SqlDbType.Int).Value = this.Id;
                cm.Parameters.Add("@pStatus", System.Data.SqlDbType.Int).Value = this.Status;
                cm.Parameters.Add("@pIdStore", System.Data.SqlDbType.Int).Value = this.IdStore;
                cm.Parameters.Add("@pData", System.Data.SqlDbType.VarBinary).Value = this.Serialized();
                cm.Transaction = trans;
                cm.ExecuteNonQuery();
            }
            finally
            {
                if (cnTransaction == null)
                    cn.Dispose();
            }

            // Runs after the row is written and only over the remaining nonzero items; a product
            // is saved only when its date actually changes.
            foreach (var item in Items)
            {
                var product = Product.Cache(item.IdProduct);
                if (product != null)
                {
                    var currentDate = product.DateAvailableAt;
                    if (this.SupplierOrderSetDateAvailable)
                        product.DateAvailableAt = this.DateExpected;
                    else
                        product.DateAvailableAt = DateTime.MinValue;

                    if (product.DateAvailableAt != currentDate)
                        product.Save();
                }
            }

            // Other connected devices receive the saved order after the product dates are updated.
            WebSite.CommunicationServer.Current.Broadcast(this);
        }

        public void Delete(SqlConnection cnTransaction = null, SqlTransaction trans = null)
        {
            var cn = cnTransaction;

            if (cnTransaction == null)
                cn = WebSite.Sql.GetConnection();
            try
            {
                var cm = new SqlCommand($"delete from {SqlTableName} where Id = {this.Id}", cn) { Transaction = trans };
                cm.ExecuteNonQuery();
            }
            finally
            {
                if (cnTransaction == null)
                    cn.Dispose();
            }
            WebSite.Deleted<SupplierOrder>.DeleteObject(this, null);

        }

        /// <summary>
        /// Applies an order received from a device onto this stored copy and then saves it, which
        /// also refreshes product dates and broadcasts.
        /// </summary>
        public void UpdateWith(SupplierOrder supplierOrderSended)
        {
            // On deletion every product on the order gets zero supplier-order quantity for this
            // store and a cleared availability date.
            if (supplierOrderSended.IsDeleted)
            {
                this.Delete();
                foreach (var item in this.Items)
                {
                    var product = Product.Cache(item.IdProduct);
                    if (product != null)
                    {
                        product.GetInventoryForStore(this.IdStore).SetSupplierOrderQty(this.Id, 0);
                        product.DateAvailableAt = DateTime.MinValue;
                        product.Save();
                    }

                }

                return;
            }

            // Language is set to the supplier's, falling back to the default setting, before the
            // transaction lines are updated.
            Translation.Lang = Settings.Current.LangDefault;
            var supplier = Db.Categories.Get(this.IdSupplier);
            if (supplier != null)
                Translation.Lang = supplier.Lang;


            this.Notes = supplierOrderSended.Notes;
            this.Link = supplierOrderSended.Link;
            this.SplitOnDeliveryToOtherStores = supplierOrderSended.SplitOnDeliveryToOtherStores;
            this.Status = supplierOrderSended.Status;
            this.DateExpected = supplierOrderSended.DateExpected;
            this.SupplierOrderSetDateAvailable = supplierOrderSended.SupplierOrderSetDateAvailable;

            // The linked transaction shares the order's Id; without it only the header fields
            // above are updated and items stay unchanged.
            var transaction = Transaction.Select(supplierOrderSended.Id);

            if (transaction != null)
            {
                transaction.LoadLines();
                for (int i = 0; i < supplierOrderSended.Items.Count; i++)
                {
                    var sended = supplierOrderSended.Items[i];
                    // Items are matched by product, so a product sent twice updates one existing
                    // line.
                    var existing = this.Items.Find(o => o.IdProduct == sended.IdProduct);
                    if (existing == null)
                    {
                        existing = new SupplierOrderItem
                        {
                            IdProduct = sended.IdProduct
                        };
                        this.Items.Add(existing);
                    }
                    existing.Bo = sended.Bo;
                    existing.Note = sended.Note;
                    // Inventory is touched only when the quantity or the store changed; a store
                    // change moves the quantity from the old store's inventory to the new one.
                    if (existing.Qty != sended.Qty || this.IdStore != supplierOrderSended.IdStore)
                    {
                        var prod = Product.Cache(sended.IdProduct);
                        if (prod != null)
                        {
                            if (this.IdStore != supplierOrderSended.IdStore)
                            {
                                prod.GetInventoryForStore(this.IdStore).SetSupplierOrderQty(this.Id, 0);
                            }
                            prod.GetInventoryForStore(supplierOrderSended.IdStore).SetSupplierOrderQty(this.Id, sended.Qty);
                            // Re-order requests are cleared in every store the delivery is split
                            // to.
                            if (this.SplitOnDeliveryToOtherStores != null)
                            {
                                foreach (int id in this.SplitOnDeliveryToOtherStores)
                            {
                                prod.GetInventoryForStore(id).ReOrderRequest = null;
                            }

                            }
                            prod.Save();
                        }
                        existing.Qty = sended.Qty;
                    }

                    // The transaction quantity is set for every sent item, even if unchanged.
                    transaction.SetQty(sended.IdProduct, sended.Qty);
                }


                if (transaction.Notes != supplierOrderSended.Notes)
                {
                    transaction.SetNote(supplierOrderSended.Notes);
                }

            }

            // IdStore is replaced last because the loop above compares the old and new store.
            this.IdStore = supplierOrderSended.IdStore;
            this.Save();
        }
    }
    [DataContract]
    public class SupplierOrderItem
    {
        /// <summary>
        /// Product Id
        /// </summary>
        [DataMember(Order = 1)]
        public int IdProduct { get; set; }

        [DataMember(Order = 2)]
        public decimal Qty { get; set; }

        [DataMember(Order = 3)]
        public string Note { get; set; }

        [DataMember(Order = 4)]
        public bool Bo { get; set; }

        [DataMember(Order = 5)]
        public Dictionary<int, decimal> Distribution { get; set; }

        [DataMember(Order = 6)]
        public decimal QtyReceived { get; set; }

        public SupplierOrderItem()
        {
        }

        public SupplierOrderItem(int idProduct, decimal qty)
        {
            this.IdProduct = idProduct;
            this.Qty = qty;
        }

        /// <summary>
        /// Quantity still expected; goes negative if more was received than ordered.
        /// </summary>
        public decimal QtyRemaining
        {
            get
            {
                return this.Qty - this.QtyReceived;
            }
        }

        public override string ToString()
        {
            return $"{this.QtyReceived }/{this.Qty} of {this.IdProduct}";
        }
    }
}
