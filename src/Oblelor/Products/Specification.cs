using Oblelor;
using Oblelor.Models;
using Oblelor.Database;
using Oblelor.Com;
using Oblelor.Database.SqlServer;
using Pos.Shared;
using Microsoft.Extensions.Caching.Memory;
using System.Data.SqlClient;
using ProtoBuf;

namespace Oblelor.Products
{
    public class SqlServerSpecification : DatabaseWithBroadcast<ProductSpecification>, IDatabaseSpecification
    {
        public SqlServerSpecification(IBroadcaster broadcaster, IDatabase db) : base(new SpecificationSubDbServerAccessSql(db), broadcaster)
        {
        }
    }


    /// <summary>
    /// Specifications use the base defaults with the fixed table name.
    /// </summary>
    public class SpecificationSubDbServerAccessSql : SqlServerBaseAccess<ProductSpecification>
    {
        public const string TableName = "Specifications";

        public SpecificationSubDbServerAccessSql(IDatabase db) : base(ObjectType.ProductSpecification, TableName, db)
        {
           
        }

      
    } 
}
