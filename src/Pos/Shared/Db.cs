using Oblelor;
using Oblelor.Database;
using Oblelor.Management;

namespace Pos.Shared
{
    /// <summary>
    /// Shortcut to the stores of the default database (GlobalDb.DefaultNotNull).
    /// </summary>
    public static class Db
    {
        /// <summary>
        /// Every property below reads GlobalDb.DefaultNotNull again on each access, so they follow
        /// a change of the default database. Nothing is cached here.
        /// </summary>
        public static IDatabase Current => GlobalDb.DefaultNotNull;
        public static DatabaseAttribut Attributs => Current.Attributs;
        public static DatabaseCategory Categories => Current.Categories;
        public static DatabaseCustomer Customers => Current.Customers;
        public static DatabaseEmployee Employees => Current.Employees;
        public static DatabaseEmployeeOnline EmployeeOnline => Current.EmployeeOnline;
        public static DatabaseSticker Stickers => Current.Stickers;
        public static DatabaseStore Stores => Current.Stores;
        /// <summary>
        /// These three return interfaces, while the others return concrete store types.
        /// </summary>
        public static IDatabaseGroup Groups => Current.Groups;
        public static IDatabaseProduct Products => Current.Products;
        public static IDatabaseSpecification Specifications => Current.Specifications;
        public static ISettings Settings => Current.Settings;
        public static Scheduler Scheduler => Current.Scheduler;

        public static void RaiseOnPromotionChanged() => Current.RaiseOnPromotionChanged();
    }
}
