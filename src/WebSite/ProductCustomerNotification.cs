using Oblelor;
using Pos;
using Pos.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace WebSite
{
    /// <summary>
    /// Keeps the customer's product set and the product's customer set in step for back-in-stock
    /// alerts.
    /// </summary>
    public static class ProductCustomerNotification
    {
        public static bool IsProductOnNotificationList(this Customer customer, int idProduct)
        {
            if (customer.IdProductNotification == null)
            {
                return false;
            }
            return customer.IdProductNotification.Contains(idProduct);
        }

        public static bool IsProductOnNotificationList(this Product product, int idCustomer)
        {
            // A customer id of 0 is never treated as being on the list.
            if (product.IdCustomerNotifyReStock == null || idCustomer == 0)
            {
                return false;
            }
            return product.IdCustomerNotifyReStock.Contains(idCustomer);
        }

        /// <summary>
        /// Adds or removes the pair in both sets; each side is saved only when its set actually
        /// changed.
        /// </summary>
        public static void SetCustomerOnNotificationList(this Product product, Customer customer, bool set)
        {
            if (set)
            {
                AddCustomerOnNotificationList(product, customer);
            }
            else
            {
                RemoveCustomerOnNotificationList(product, customer);
            }
        }

        private static void RemoveCustomerOnNotificationList(Product product, Customer customer)
        {
            // A customer with no set returns early, so the product side is then left untouched.
            if (customer.IdProductNotification == null)
            {
                return;
            }
            if (customer.IdProductNotification.Remove(product.Id))
            {
                if (customer.IdProductNotification.Count == 0)
                {
                    // An emptied set goes back to null, so null and "no entries" mean the same to
                    // the checks above.
                    customer.IdProductNotification = null;
                }
                customer.Save();
            }
            if (product.IdCustomerNotifyReStock == null)
            {
                return;
            }
            if (product.IdCustomerNotifyReStock.Remove(customer.Id))
            {
                if (product.IdCustomerNotifyReStock.Count == 0)
                {
                    product.IdCustomerNotifyReStock = null;
                }
                product.Save();
                Log(string.Format("{0} remove notification for {1}", customer, product));
            }
        }

        private static void AddCustomerOnNotificationList(Product product, Customer customer)
        {
            if (customer.IdProductNotification == null)
            {
                customer.IdProductNotification = new HashSet<int>();
            }
            if (customer.IdProductNotification.Add(product.Id))
            {
                customer.Save();
            }

            if (product.IdCustomerNotifyReStock == null)
            {
                product.IdCustomerNotifyReStock = new HashSet<int>();
            }
            if (product.IdCustomerNotifyReStock.Add(customer.Id))
            {
                product.Save();
                Log(string.Format("{0} request notification for {1}", customer, product));
            }
        }

        /// <summary>
        /// Emails every waiting customer once, then clears the product's list.
        /// </summary>
        public static void NotifyCustomers(this Product product)
        {
            if (product.IdCustomerNotifyReStock == null)
            {
                return;
            }
            Dictionary<string, string> emailInfo = new Dictionary<string, string>();
            emailInfo.Add("title", product.TitleWithBrand);
            emailInfo.Add("image", product.PictureUrl);
            // The product link in the email always uses the French URL.
            emailInfo.Add("url", product.GetUrl("fr"));

            Communication email = Communication.Select(CommunicationType.Restock);
            // When the restock email is disabled, the list is kept so customers stay waiting.
            if (!email.Enable)
            {
                return;
            }

            // Sending runs on a background task, so callers return before emails go out and see no
            // failures from it.
            Task.Run(() =>
            {
                DatabaseCustomer db = GlobalDb.DefaultNotNull.Customers;
                foreach (int idCustomer in product.IdCustomerNotifyReStock)
                {
                    Customer customer = db.Get(idCustomer);
                    if (customer?.IdProductNotification != null)
                    {
                        // Only customers who still have this product on their own list get an
                        // email; removing it first prevents a second email.
                        if (customer.IdProductNotification.Remove(product.Id))
                        {
                            Log(string.Format("Sending email to {0} for {1}", customer, product));
                            email.Send(customer, emailInfo, out _);
                            customer.Save();
                        }
                    }
                }
                // The product list is cleared after the loop even for customers who were skipped.
                product.IdCustomerNotifyReStock = null;
                product.Save();
            });
        }

        #region LOG
        private static void Log(string msg)
        {
            LogFile.Log("customer-notification-restock", msg);
        }
        #endregion
    }
}
