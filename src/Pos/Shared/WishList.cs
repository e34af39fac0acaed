using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.Serialization;
using Oblelor;
using Oblelor.Models;
using WebSite;

namespace Pos.Shared
{
    [DataContract]
    public class WishList : BaseObj, IProtoBufSerializable, ISerialized, IType, IStandardObject
    {
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public int Id { get; set; }
		/// <summary>
		/// Not marked EmitDefaultValue, yet an empty list may still come back as null on read,
		/// which Deserialize handles.
		/// </summary>
		[DataMember(Order = 2)]
		public List<WishListItem> Items{ get; set; }
        [DataMember(Order = 99)]
        public bool IsDeleted { get; set; }

		#region IType Members
		public ObjectType ObjType
		{
			get { return ObjectType.WishList; }
		}
		#endregion

		public static WishList Deserialize(byte[] data)
		{
            // Deserialize leaves Items null when the payload held no items, so it is replaced with
            // an empty list to keep callers from null checks.
            var obj = ProtoBuf.Serializer.Deserialize<WishList>(new MemoryStream(data));
            if (obj.Items == null)
                obj.Items = new List<WishListItem>();
            return obj;
		}

        public static void Add(int idCustomer, int idProduct)
        {
            using (var connection = Sql.GetConnection())
            {
                // The exists check and insert keep at most one row per customer and product, so
                // calling Add twice does not duplicate an item.
                var command = new SqlCommand("if not exists (select top 1 id from WishList (nolock) where idCustomer = @pIdCustomer and idProduct = @pIdProduct)\r\n\tinsert into WishList (idcustomer, idProduct) values (@pIdCustomer,@pIdProduct)", connection);
                command.Parameters.Add("@pIdCustomer", SqlDbType.Int).Value = idCustomer;
                command.Parameters.Add("@pIdProduct", SqlDbType.Int).Value = idProduct;
                command.ExecuteNonQuery();
            }
        }

        public static void Remove(int idCustomer, int idProduct)
        {
            using (var connection = Sql.GetConnection())
            {
                var command = new SqlCommand("delete from WishList where idCustomer = @pIdCustomer and idProduct = @pIdProduct", connection);
                command.Parameters.Add("@pIdCustomer", SqlDbType.Int).Value = idCustomer;
                command.Parameters.Add("@pIdProduct", SqlDbType.Int).Value = idProduct;
                command.ExecuteNonQuery();
            }
        }

        public static void SetAsPurchased(int idCustomer, int idProduct, int idTransaction)
        {
            using (var connection = Sql.GetConnection())
            {
                // Marks every row of this customer and product as purchased; when nothing matches,
                // no row is touched and no error is raised.
                var command = new SqlCommand("update WishList set DatePurchased = getutcdate(), idTransaction = @pIdTransaction where  idcustomer = @pIdCustomer and idProduct = @pIdProduct", connection);
                command.Parameters.Add("@pIdCustomer", SqlDbType.Int).Value = idCustomer;
                command.Parameters.Add("@pIdProduct", SqlDbType.Int).Value = idProduct;
                command.Parameters.Add("@pIdTransaction", SqlDbType.Int).Value = idTransaction;
                command.ExecuteNonQuery();
            }
        }

        public static Dictionary<int, bool> GetWishListDictionnary(int idCustomer)
        {
            var result = new Dictionary<int, bool>();
            using (var connection = Sql.GetConnection())
            {
                var command = new SqlCommand("select idProduct, DatePurchased from wishlist (nolock) where idcustomer = @pIdCustomer", connection);
                command.Parameters.Add("@pIdCustomer", SqlDbType.Int).Value = idCustomer;
                using (var dr = command.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // Dictionary.Add throws on a repeated key, so two rows for the same
                        // customer and product make this method fail; the value is true only when
                        // DatePurchased is set.
                        result.Add(Sql.DbNullToInt(dr["idProduct"]), Sql.DbNullToDateTime(dr["DatePurchased"]) != DateTime.MinValue);
                    }
                }
            }
            return result;
        }

        public static WishList GetWishList(int idCustomer)
        {
            var wishList = new WishList();
            wishList.Items = new List<WishListItem>();
            using (var connection = Sql.GetConnection())
            {
                var command = new SqlCommand("select * from wishlist (nolock) where idcustomer = @pIdCustomer", connection);
                command.Parameters.Add("@pIdCustomer", SqlDbType.Int).Value = idCustomer;
                using (var dr = command.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        var item = new WishListItem();
                        item.Hydrate(dr);
                        wishList.Items.Add(item);
                    }
                }
            }
            return wishList;
        }

        public static List<WishListItem> Find()
        {
            var result = new List<WishListItem>();
            using (var connection = Sql.GetConnection())
            {
                var command = new SqlCommand("select * from wishlist (nolock) order by idcustomer", connection);
                using (var dr = command.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        var item = new WishListItem();
                        item.Hydrate(dr);
                        result.Add(item);
                    }
                }
            }
            return result;
        }

        public static int CleanupList()
        {
            var db = GlobalDb.DefaultNotNull;
            using (var connection = Sql.GetConnection())
            {
                // Drops items added more than a year ago and items whose product no longer exists,
                // before the customers still holding items are collected.
                var command = new SqlCommand("delete from WishList where dateadded < @pLastYear or idProduct not in (select id from Products (nolock))", connection);
                command.Parameters.Add("@pLastYear", SqlDbType.DateTime).Value = DateTime.UtcNow.AddYears(-1);
                command.ExecuteNonQuery();

                // Built after the delete so that customers whose every item was just removed lose
                // their wish list code too.
                var idCustomersWithItems = new HashSet<int>();
                var commandCustomers = new SqlCommand("select idCustomer from wishlist (nolock)", connection);
                using (var dr = commandCustomers.ExecuteReader())
                {
                    while (dr.Read())
                        idCustomersWithItems.Add(Sql.DbNullToInt(dr[0]));
                }

                int nbCleaned = 0;
                var commandCodes = new SqlCommand("select id from customer (nolock) where wishlistcode is not null", connection);
                using (var dr = commandCodes.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        var idCustomer = Sql.DbNullToInt(dr[0]);
                        if (!idCustomersWithItems.Contains(idCustomer))
                        {
                            // Customers that cannot be loaded are skipped and not counted; the
                            // return value is the number of codes cleared and saved.
                            var customer = db.Customers.Get(idCustomer);
                            if (customer != null)
                            {
                                customer.WishListCode = null;
                                customer.Save();
                                nbCleaned++;
                            }
                        }
                    }
                }
                return nbCleaned;
            }
        }
    }

    [DataContract]
    public class WishListItem : BaseObj, IProtoBufSerializable, ISerialized, IType, IStandardObject
    {
        [DataMember(Order = 1)]
        public int Id { get; set; }
		[DataMember(Order = 2)]
		public int IdCustomer{ get; set; }
		[DataMember(Order = 3)]
        public int IdProduct { get; set; }
        [DataMember(Order = 4)]
        public DateTime DateAdded { get; set; }
        /// <summary>
        /// DatePurchased and IdTransaction stay at their defaults until the item is bought, so they
        /// are not written while unset.
        /// </summary>
        [DataMember(Order = 5, EmitDefaultValue = false)]
        public DateTime DatePurchased { get; set; }
        [DataMember(Order = 6, EmitDefaultValue = false)]
        public int IdTransaction { get; set; }
        [DataMember(Order = 99, EmitDefaultValue = false)]
        public bool IsDeleted { get; set; }

        #region IType Members
        public ObjectType ObjType
        {
            get { return ObjectType.WishListItem; }
        }
        #endregion

        public static WishListItem Deserialize(byte[] data)
        {
            return ProtoBuf.Serializer.Deserialize<WishListItem>(new MemoryStream(data));
        }

        /// <summary>
        /// Expects the reader to expose the id, IdProduct, idCustomer, DateAdded, DatePurchased and
        /// IdTransaction columns; DB nulls become 0 or DateTime.MinValue.
        /// </summary>
        public void Hydrate(SqlDataReader dr)
        {
            Id = Sql.DbNullToInt(dr["id"]);
            IdProduct = Sql.DbNullToInt(dr["IdProduct"]);
            IdCustomer = Sql.DbNullToInt(dr["idCustomer"]);
            DateAdded = Sql.DbNullToDateTime(dr["DateAdded"]);
            DatePurchased = Sql.DbNullToDateTime(dr["DatePurchased"]);
            IdTransaction = Sql.DbNullToInt(dr["IdTransaction"]);
        }
    }
}
