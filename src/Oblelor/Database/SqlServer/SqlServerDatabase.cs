using System;
using System.Data;
using System.Data.SqlClient;
using Oblelor.Com;
using Oblelor.Management;
using Oblelor.Products;
using Pos.Shared;
using WebSite;

namespace Oblelor.Database.SqlServer
{
    /// <summary>
    /// The company database on SQL Server: builds every store over the SqlServer classes. The
    /// changes of the stores are broadcast through the given broadcaster (the websocket server by
    /// default).
    /// </summary>
    public class SqlServerDatabase : IDatabase
    {
        public const string DeletedObjectsTable = "DeletedObjects";

        /// <summary>
        /// Sets the program's connection string (WebSite.Sql) when one is given, then builds the
        /// stores. Nothing is read from the database here.
        /// </summary>
        public SqlServerDatabase(string connectionString, IBroadcaster broadcaster = null)
        {
            if (!string.IsNullOrWhiteSpace(connectionString))
                Sql.SqlConnectionString = connectionString;
            broadcaster = broadcaster ?? CommunicationServer.Current;

            Attributs = new DatabaseAttribut(new SqlServerAttributDatabase(broadcaster, this), this);
            Categories = new DatabaseCategory(new SqlServerCategory(broadcaster, this), this);
            Customers = new DatabaseCustomer(new SqlServerCustomer(this));
            Employees = new DatabaseEmployee(new SqlServerEmployee(broadcaster, this));
            EmployeeOnline = new DatabaseEmployeeOnline(new SqlServerEmployeeOnline(broadcaster, this));
            Stickers = new DatabaseSticker(new SqlServerSticker(broadcaster, this));
            Stores = new DatabaseStore(new SqlServerStore(broadcaster, this), this);
            Groups = new SqlServerGroup(broadcaster, this);
            Products = new SqlServerProduct(broadcaster, this);
            Specifications = new SqlServerSpecification(broadcaster, this);
            CachingPrice = new CachingPrice();
            Scheduler = new Scheduler(new SqlServerIDatabaseScheduler());
        }

        public DatabaseAttribut Attributs { get; }
        public DatabaseCategory Categories { get; }
        public DatabaseCustomer Customers { get; }
        public DatabaseEmployee Employees { get; }
        public DatabaseEmployeeOnline EmployeeOnline { get; }
        public DatabaseSticker Stickers { get; }
        public DatabaseStore Stores { get; }
        public IDatabaseGroup Groups { get; }
        public IDatabaseProduct Products { get; }
        public IDatabaseSpecification Specifications { get; }
        public CachingPrice CachingPrice { get; }
        public Scheduler Scheduler { get; }

        /// <summary>
        /// The settings of the program (loaded from the settings table on first use).
        /// </summary>
        public ISettings Settings => Pos.Shared.Settings.Current;

        public event Action OnPromotionChanged;

        public void RaiseOnPromotionChanged()
        {
            OnPromotionChanged?.Invoke();
        }

        public void DeleteObject(DeletedObjectRaw obj)
        {
            using (var cn = Sql.GetConnection())
            {
                using (var cmd = new SqlCommand("insert into " + DeletedObjectsTable + " (ObjId, ObjType, Data, Date) values (@pObjId, @pObjType, @pData, @pDate)", cn))
                {
                    cmd.Parameters.Add("@pObjId", SqlDbType.Int).Value = obj.Id;
                    cmd.Parameters.Add("@pObjType", SqlDbType.Int).Value = (int)obj.Type;
                    cmd.Parameters.Add("@pData", SqlDbType.NVarChar).Value = Sql.ToDbNull(obj.Data);
                    cmd.Parameters.Add("@pDate", SqlDbType.DateTime).Value = obj.Date;
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
