using System.Collections.Generic;
using System.Linq;
using System.Web;
using Oblelor.Api;
using Pos.Shared;
using WebSite.Models;

namespace Oblelor.Admin.Api
{
    /// <summary>
    /// Lists customers who asked for product notifications, with each product resolved, busiest
    /// customers first.
    /// </summary>
    public class AdminApiNotificationsPerUser : ApiBaseJson
    {
        public AdminApiNotificationsPerUser() : base(true)
        {

        }

        public class NotificationPerUserResult
        {
            /// <summary>
            /// A customer whose ids all fail to resolve ends up with no products and is left out.
            /// </summary>
            public void Add(Customer customer, HashSet<int> idProducts)
            {
                var customerProducts = new CustomerWithProducts(customer, idProducts);
                if(customerProducts.Products.Count == 0)
                {
                    return;
                }
                List.Add(customerProducts);
            }
            public List<CustomerWithProducts> List = new List<CustomerWithProducts>();
        }

        public class CustomerWithProducts
        {
            public string CustomerName;
            public int IdCustomer;
            public List<ProductApi> Products = new List<ProductApi>();
            public CustomerWithProducts(Customer customer, HashSet<int> idProducts)
            {
                CustomerName = customer.Name;
                // Gives "Name (email)", or the email alone when the name is blank.
                if(string.IsNullOrWhiteSpace(CustomerName))
                {
                    CustomerName = customer.Email;
                }
                else
                {
                    CustomerName += $" ({customer.Email})";
                }
                IdCustomer = customer.Id;
                foreach(var p in idProducts)
                {
                    // Ids missing from the product cache are skipped without error.
                    var prod = Product.Cache(p);
                    if(prod != null)
                    {
                        Products.Add(new ProductApi(prod, Translation.Lang, InternetOrder.AnonymousInternetOrder, false, null));
                    }

                }
            }
        }

        public override string HandlerPath => "admin/api/notification-per-customer";
        public override object _ProcessRequest(HttpContext context)
        {
            var result = new NotificationPerUserResult();
            foreach(var customer in Db.Customers.Find())
            {
                var productId = customer.IdProductNotification;
                if(productId != null && productId.Count > 0)
                {
                    result.Add(customer, customer.IdProductNotification);
                }
            }

            // Sorted by product count, highest first.
            result.List = result.List.OrderByDescending(l => l.Products.Count).ToList();
            return result;
        }
    }
}
