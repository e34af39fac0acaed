using System.Data.SqlClient;
using Oblelor;
using Oblelor.Database;
using WebSite;
using Pos;

namespace Pos.Shared
{
    public class EmployeeController
    {
        public DatabaseEmployee Database;
        public static DatabaseEmployee DefaultDatabase;

        public EmployeeController(DatabaseEmployee database = null)
        {
            if (database == null)
            {
                // An explicit database wins, then the static default, then the global one; an
                // exception is thrown if all are missing.
                database = DefaultDatabase ?? GlobalDb.DefaultNotNull.Employees;
                if (database == null)
                    throw new OblelorException("The employee database is not specific nor a default has been set. See EmployeeController.DefaultDatabase");
            }
            Database = database;
        }

        public Employee Cache(string name)
        {
            // The super admin is matched by name before the database is asked.
            if (name == Employee.SuperAdmin.Username)
                return Employee.SuperAdmin;
            return Database.GetByUserName(name);
        }
    }
}
