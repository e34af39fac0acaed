using Oblelor.Com;
using Pos.Shared;
using System.Data;
using System.Data.SqlClient;
using Oblelor.Models;
using ProtoBuf;
using WebSite;

namespace Oblelor.Database.SqlServer
{
    /// <summary>
    /// Brand and code are duplicated into columns for filtering.
    /// </summary>
    public class SqlServerProductBase : SqlServerBaseAccess<IProduct>
    {
        public SqlServerProductBase(string tableName, IDatabase db) : base(ObjectType.Product, tableName, db)
        {
        }

        protected override string GetInsertQuery(IProduct p)
        {
            return "insert into " + SqlTable + " (data) values (null)";
        }

        protected override void InternalUpdate(IProduct p)
        {
            using (var cn = Sql.GetConnection())
            {

                using (var cmd = new SqlCommand("update " + SqlTable + " set data = @pdata, idBrand = @pIdBrand, code = @pCode where id = @pid", cn))
                {
                    cmd.Parameters.Add("@pId", SqlDbType.Int).Value = p.Id;
                    cmd.Parameters.Add("@pdata", SqlDbType.VarBinary).Value = p.Serialized();
                    cmd.Parameters.Add("@pIdBrand", SqlDbType.Int).Value = Sql.ToDbNull(p.IdCategoryBrand);
                    // Code is passed to ToDbNull with 100 to match the column size.
                    cmd.Parameters.Add("@pCode", SqlDbType.NVarChar).Value = Sql.ToDbNull(p.Code, 100);
                    cmd.ExecuteNonQuery();
                }
            }

        }
    }
}
