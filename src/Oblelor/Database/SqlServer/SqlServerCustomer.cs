/*
 * Saves and queries customers in the customer table through SqlServerBaseAccess. InternalUpdate
 * rewrites a row with the serialized blob plus email, name, points, wish-list code and a UTC
 * modification stamp. GetByEmail and FindModifiedSince filter on those side columns and rebuild
 * each customer from the data and id columns with SmartHydrate. Each method opens its own
 * connection and disposes it before returning.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Pos.Shared;
using WebSite;

namespace Oblelor.Database.SqlServer
{
    /// <summary>
    /// Customers, kept as a blob with the columns the other queries read beside it: email and
    /// name for the lookups, points and wish-list code for the reports, and the date of the last
    /// change for the exports.
    /// </summary>
    public class SqlServerCustomer : SqlServerBaseAccess<Customer>
    {
        public const string SqlTableName = "customer";

        public SqlServerCustomer(IDatabase db) : base(ObjectType.Client, SqlTableName, db)
        {
        }

        protected override void InternalUpdate(Customer customer)
        {
            using (var cn = Sql.GetConnection())
            {
                // Only an existing row is changed. When no row has the customer's id nothing is
                // written, and the affected-row count from ExecuteNonQuery is not checked.
                using (var cmd = new SqlCommand("update " + SqlTable + " set data = @pData, email = @pEmail, name = @pName, points = @pPoints, wishlistcode = @pWishListCode, DateModified = @pDateModified where id = @pId", cn))
                {
                    cmd.Parameters.Add("@pData", SqlDbType.VarBinary).Value = Serialized(customer);
                    cmd.Parameters.Add("@pEmail", SqlDbType.NVarChar).Value = Sql.ToDbNull(customer.Email, 255);
                    cmd.Parameters.Add("@pName", SqlDbType.NVarChar).Value = Sql.ToDbNull(customer.Name, 255);
                    cmd.Parameters.Add("@pPoints", SqlDbType.Int).Value = (int)customer.Points;
                    cmd.Parameters.Add("@pWishListCode", SqlDbType.NVarChar).Value = Sql.ToDbNull(customer.WishListCode, 50);
                    // The stamp is UTC, so dates passed to FindModifiedSince must be UTC too.
                    cmd.Parameters.Add("@pDateModified", SqlDbType.DateTime).Value = DateTime.UtcNow;
                    cmd.Parameters.Add("@pId", SqlDbType.Int).Value = customer.Id;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The first customer whose email matches (case-insensitive), or null.
        /// </summary>
        public Customer GetByEmail(string email)
        {
            // A null, empty or whitespace email returns null without opening a connection.
            if (string.IsNullOrWhiteSpace(email)) return null;
            using (var cn = Sql.GetConnection())
            {
                // When several rows share the email, order by id makes top 1 return the lowest id.
                using (var cmd = new SqlCommand("select top 1 data, id from " + SqlTable + " (nolock) where email = @pEmail order by id", cn))
                {
                    cmd.Parameters.Add("@pEmail", SqlDbType.NVarChar).Value = email.Trim();
                    using (var dr = cmd.ExecuteReader())
                    {
                        return dr.Read() ? SmartHydrate(dr, this) : null;
                    }
                }
            }
        }

        /// <summary>
        /// Customers saved at or after the given UTC date.
        /// </summary>
        public IReadOnlyList<Customer> FindModifiedSince(DateTime date)
        {
            var list = new List<Customer>();
            using (var cn = Sql.GetConnection())
            {
                // The bound is inclusive and there is no order by, so rows come back in whatever
                // order SQL Server returns them.
                using (var cmd = new SqlCommand("select data, id from " + SqlTable + " (nolock) where DateModified >= @pDate", cn))
                {
                    cmd.Parameters.Add("@pDate", SqlDbType.DateTime).Value = date;
                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                            list.Add(SmartHydrate(dr, this));
                    }
                }
            }
            // No match gives an empty list, not null.
            return list;
        }
    }
}
