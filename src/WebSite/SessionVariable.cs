using System.Collections.Generic;
using System.Web;
using System.Web.SessionState;
using Oblelor;
using Pos.Shared;

namespace WebSite
{
    /// <summary>
    /// Values kept for the visitor in the ASP.NET session (customer, cart, wishlist) and the
    /// employee connected to the back office (forms authentication cookie, EmployeePrincipal).
    /// Without a session (background work, websocket), the customer values are empty.
    /// </summary>
    public static class SessionVariable
    {
        const string KeyIdCustomer = "IdCustomer";
        const string KeyCanDisplayPersonalInfo = "CanDisplayPersonalInfo";
        const string KeyCurrentOrder = "CurrentOrder";
        const string KeyLastCompletedOrder = "LastCompletedOrder";
        const string KeyWishlist = "Wishlist";

        static HttpSessionState Session => HttpContext.Current?.Session;

        static object Get(string key) => Session?[key];

        static void Set(string key, object value)
        {
            var session = Session;
            if (session == null) return;
            if (value == null)
                session.Remove(key);
            else
                session[key] = value;
        }

        #region Employee

        /// <summary>
        /// The employee of the request: the EmployeePrincipal set at login, else the user name of
        /// the forms authentication cookie.
        /// </summary>
        public static Employee CurrentEmployee
        {
            get
            {
                var context = HttpContext.Current;
                if (context == null) return null;

                if (context.User is EmployeePrincipal principal && principal.Employee != null)
                    return principal.Employee;

                var db = GlobalDb.DefaultNotNull.Employees;
                Employee employee = null;
                var identity = context.User?.Identity;
                if (identity != null && identity.IsAuthenticated && !string.IsNullOrEmpty(identity.Name))
                {
                    employee = db.GetByUserName(identity.Name);
                }

                if (employee != null)
                {
                    context.User = new EmployeePrincipal(employee);
                }
                return employee;
            }
        }

        public static string CurrentEmployeeName => CurrentEmployee?.Username ?? string.Empty;

        public static bool HasPermission(Permission permission)
        {
            if (permission == Permission.Free) return true;
            var employee = CurrentEmployee;
            return employee != null && employee.HasPermission(permission);
        }

        /// <summary>
        /// Whether the connected employee may see the data of the store.
        /// </summary>
        public static bool HasAccess(int idStore)
        {
            var employee = CurrentEmployee;
            return employee != null && employee.HasAccessToStore(idStore);
        }

        #endregion

        #region Customer

        public static int CurrentCustomerId => Get(KeyIdCustomer) is int id ? id : 0;

        public static Customer CurrentCustomer
        {
            get
            {
                var id = CurrentCustomerId;
                return id == 0 ? null : GlobalDb.DefaultNotNull.Customers.Get(id);
            }
        }

        /// <summary>
        /// True once the customer gave his password in this session.
        /// </summary>
        public static bool CanDisplayPersonalInfo => Get(KeyCanDisplayPersonalInfo) is bool b && b;

        /// <summary>
        /// The customer is now the one of the session: his cart and wishlist follow him.
        /// </summary>
        public static void Login(Customer customer)
        {
            if (customer == null) return;

            Set(KeyIdCustomer, customer.Id);
            Set(KeyCanDisplayPersonalInfo, true);

            var order = Get(KeyCurrentOrder) as InternetOrder;
            if (order != null && order.Status == InternetOrderStatus.CurrentCart)
            {
                order.IdCustomer = customer.Id;
                // a saved cart is read back from the database (CurrentOrderReload): it keeps its customer there too
                if (order.Id != 0)
                    order.Save("Customer login", false);
            }

            CurrentWishlist = WishList.GetWishListDictionnary(customer.Id);
        }

        public static Dictionary<int, bool> CurrentWishlist
        {
            get => Get(KeyWishlist) as Dictionary<int, bool>;
            set => Set(KeyWishlist, value);
        }

        #endregion

        #region Cart

        /// <summary>
        /// The cart of the session. A new one is started (or the one of the "ido" cookie taken
        /// back) when the session has none. Outside of a session, the order of an anonymous visitor
        /// (prices as a visitor sees them).
        /// </summary>
        public static InternetOrder CurrentOrder
        {
            get
            {
                if (Session == null) return InternetOrder.AnonymousInternetOrder;

                if (Get(KeyCurrentOrder) is InternetOrder order)
                    return order;

                order = LoadOrderFromCookie() ?? new InternetOrder();
                if (order.IdCustomer == 0 && CurrentCustomerId != 0)
                    order.IdCustomer = CurrentCustomerId;

                Set(KeyCurrentOrder, order);
                return order;
            }
            set => Set(KeyCurrentOrder, value);
        }

        /// <summary>
        /// The session cart read again from the database (a till or another page may have changed
        /// it).
        /// </summary>
        public static InternetOrder CurrentOrderReload
        {
            get
            {
                var order = CurrentOrder;
                if (order == null || order.Id == 0) return order;

                var reloaded = InternetOrder.Select(order.Id);
                if (reloaded != null)
                {
                    CurrentOrder = reloaded;
                    return reloaded;
                }
                return order;
            }
        }

        public static InternetOrder LastCompletedOrder
        {
            get => Get(KeyLastCompletedOrder) as InternetOrder;
            set => Set(KeyLastCompletedOrder, value);
        }

        static InternetOrder LoadOrderFromCookie()
        {
            var cookie = HttpContext.Current?.Request.Cookies["ido"]?.Value;
            var id = Util.StrToInt(cookie);
            if (id == 0) return null;

            var order = InternetOrder.Select(id);
            if (order == null || order.Status != InternetOrderStatus.CurrentCart)
                return null;

            // A cart of another customer is not taken.
            if (order.IdCustomer != 0 && order.IdCustomer != CurrentCustomerId)
                return null;
            return order;
        }

        #endregion
    }
}
