using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Oblelor.Com;

namespace Oblelor.Database.SqlServer
{
    /// <summary>
    /// Category store whose changes are broadcast to connected clients; reads below bypass the base
    /// class and query the table directly.
    /// </summary>
    public class SqlServerCategory : DatabaseWithBroadcast<Pos.Shared.Category>, IDatabaseCategory
    {
        public const string SqlTable = "Category";

        public SqlServerCategory(IBroadcaster broadcaster, IDatabase db) : base(new SqlServerCategoryDatabaseBase("Category", db), broadcaster)
        {
        }

        public int Count
        {
            get
            {
                // Loads every category to count them, so the cost grows with the table size.
                return base.Find().Count;
            }
        }

        /// <summary>
        /// Returns ids only of children whose type column equals exactly 1; children of other types
        /// are left out.
        /// </summary>
        public List<int> GetDirectChildrenOf(int idCategory)
        {
            List<int> result = new List<int>();
            using (SqlConnection conn = WebSite.Sql.GetConnection())
            {
                // The nolock hint reads uncommitted rows, so results may include changes that are
                // later rolled back.
                using (SqlCommand cm = new SqlCommand("select id from " + SqlTable + " (nolock) where idParent = @pidParent and type = @pType", conn))
                {
                    cm.Parameters.Add("@pIdParent", SqlDbType.Int).Value = idCategory;
                    cm.Parameters.Add("@pType", SqlDbType.Int).Value = 1;
                    using (SqlDataReader dr = cm.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            result.Add((int)dr[0]);
                        }
                    }
                }
            }
            return result;
        }

        public IEnumerable<Pos.Shared.Category> FindByType(Pos.Shared.CategoryType categoryType)
        {
            using (SqlConnection conn = WebSite.Sql.GetConnection())
            {
                // The type is a bit mask: a row matches when it shares any bit with the requested
                // value, so a combined value returns the union of types.
                using (SqlCommand cm = new SqlCommand("select data from " + SqlTable + " (nolock) where (type & @pType) != 0", conn))
                {
                    cm.Parameters.Add("@pType", SqlDbType.Int).Value = (int)categoryType;

                    List<Pos.Shared.Category> result = new List<Pos.Shared.Category>();
                    using (SqlDataReader dr = cm.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            result.Add(Pos.Shared.Category.Deserialize(dr[0] as byte[]));
                        }
                        return result;
                    }
                }
            }
        }

        public List<Pos.Shared.Category> FindByEmail(string email)
        {
            List<Pos.Shared.Category> list = new List<Pos.Shared.Category>();
            // Blank or null input returns an empty list without a database round trip.
            if (string.IsNullOrWhiteSpace(email))
            {
                return list;
            }
            using (SqlConnection sqlConnection = WebSite.Sql.GetConnection())
            {
                // Matches the single stored email exactly, which is only the first address kept by
                // the update.
                using (SqlCommand sqlCommand = new SqlCommand("select data from " + SqlTable + " (nolock) where email = @pEmail", sqlConnection))
                {
                    sqlCommand.Parameters.Add("@pEmail", System.Data.SqlDbType.VarChar).Value = email;
                    using (SqlDataReader sqlDataReader = sqlCommand.ExecuteReader())
                    {
                        while (sqlDataReader.Read())
                        {
                            list.Add(Pos.Shared.Category.Deserialize(sqlDataReader[0] as byte[]));
                        }
                        return list;
                    }
                }
            }
        }
    }
}
