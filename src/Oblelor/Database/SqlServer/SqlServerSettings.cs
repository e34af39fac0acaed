using System.Data;
using System.Data.SqlClient;
using WebSite;

namespace Oblelor.Database.SqlServer
{
    /// <summary>
    /// Key/value settings, optionally in another database named by the caller.
    /// </summary>
    public class SqlServerSettings
    {
        private const string TableName = "Settings";

        public static void SetSettings(string key, string value, string database = null)
        {
            using (SqlConnection conn = WebSite.Sql.GetConnection(database))
            {
                // Update-then-insert upsert; two concurrent first writes of the same key can both
                // insert.
                using (SqlCommand cm = new SqlCommand("update Settings set [value] = @pValue where [key] = @pKey;\r\n\t\tif @@rowcount = 0\r\n\t\tinsert into settings ([key],[value]) values (@pKey, @pValue);", conn))
                {
                    // Keys are cut to 50 characters, so longer keys that share a prefix collide.
                    cm.Parameters.Add("@pKey", SqlDbType.NVarChar).Value = Sql.ToDbNull(key, 50);
                    // A null value is stored as an empty string, so reading it back gives an empty
                    // value rather than NULL.
                    cm.Parameters.Add("@pValue", SqlDbType.NVarChar).Value = (value ?? string.Empty);
                    cm.ExecuteNonQuery();
                }
            }
        }

        public static string GetSettings(string key, string database = null)
        {
            string result;
            using (SqlConnection conn = WebSite.Sql.GetConnection(database))
            {
                using (SqlCommand cm = new SqlCommand("select top 1 [value] from Settings where [key] = @pKey", conn))
                {
                    cm.Parameters.Add("@pKey", SqlDbType.NVarChar).Value = WebSite.Sql.ToDbNull(key, 50);
                    // A missing key and a NULL value both come back through DbNullToString the
                    // same way.
                    result = WebSite.Sql.DbNullToString(cm.ExecuteScalar());
                }
            }
            return result;
        }

        public static bool Delete(string key, string database = null)
        {
            bool result;
            using (SqlConnection conn = WebSite.Sql.GetConnection(database))
            {
                using (SqlCommand cm = new SqlCommand("delete from Settings where [key] = @pKey", conn))
                {
                    cm.Parameters.Add("@pKey", SqlDbType.NVarChar).Value = Sql.ToDbNull(key, 50);
                    // True when at least one row was deleted.
                    result = (Sql.DbNullToInt(cm.ExecuteNonQuery()) > 0);
                }
            }
            return result;
        }
    }
}
