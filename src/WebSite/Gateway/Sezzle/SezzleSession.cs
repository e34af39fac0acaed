using Oblelor;
using Newtonsoft.Json;
using Pos.Shared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WebSite.Gateway.Sezzle {
    /// <summary>
    /// Request body for creating a checkout session; Db is excluded from the JSON.
    /// </summary>
    public class SezzleSession {
        [JsonIgnore]
        public IDatabase Db;
        public SezzleSession(IDatabase db) {
            Db = db;
        }

        // Specificies the url to be loaded when a session is cancelled (customer clicks cancel button)
        [JsonProperty("cancel_url")]
        public UrlMethod? CancelUrl { get; set; }

        // Specificies the url to be loaded upon successful completion of a session. If not specified,
        // a default success screen hosted by Sezzle is loaded
        [JsonProperty("complete_url")]
        public UrlMethod? CompleteUrl { get; set; }

        [JsonProperty("customer")]
        public SezzleCustomer Customer { get; set; }

        [JsonProperty("order")]
        public Order Order { get; set; }

        public static SessionResponse CreateSezzleSession(InternetOrder order, decimal? totalToPay) {
            var s = new SezzleSession(order.Db);
            return s._CreateSession(order, totalToPay);
        }

        private SessionResponse _CreateSession(InternetOrder order, decimal? totalToPay) {
            // Both customer checks run before the tag is generated, so no order file is written
            // for an order without a customer.
            if (order.IdCustomer == 0) {
                throw new Exception($"Order #{order.Id} is not assigned to any customer");
            }
            var customer = order.Customer;
            if (customer == null) {
                throw new Exception($"Customer #{order.IdCustomer} is not found");
            }

            // The order is stored before the remote call. If the call fails, the file stays until
            // DeleteOld removes it.
            string tag = DifferedPayment.GenerateTag(order);
            Helper.Log("Create session for order " + order.IdStr + ". tag " + tag);
            try {
                CancelUrl = new UrlMethod(new Uri(new Uri(Settings.Current.WebSite), OnlineCart.GetCartUrl()));
                // The tag in complete_url lets Callback reload this exact order.
                CompleteUrl = new UrlMethod(new Uri(new Uri(Settings.Current.WebSite), Callback.Url + "?tag=" + tag));
                Customer = new SezzleCustomer();
                
                Customer.Email = customer.Email;
                Customer.FirstName = customer.FirstName;
                Customer.LastName = customer.LastName;
                Customer.Phone = customer.Phone;


               
                Customer.BillingAddress = new Address(customer.GetBillingAddress());
                // A shipping address is sent only for shipped orders that have one on file. The
                // billing address is always sent.
                if (order.IsShipping) {
                    if (order.HasShippingAddress == true) {
                        var shippingAddress = customer.GetShippingAddress();
                        if (shippingAddress != null) {
                            Customer.ShippingAddress = new Address(shippingAddress);
                        }
                    }
                }

                this.Order = new Order();
                this.Order.ReferenceId = order.IdStr;
                // Falls back to the reference id when the cart has no lines.
                this.Order.Description = order.Lines.FirstOrDefault()?.Title ?? this.Order.ReferenceId; // First item of the cart
                this.Order.ShippingAmount = new Amount(order.ShippingCost);
                // When totalToPay is given, it replaces the order total.
                this.Order.OrderAmount = new Amount(totalToPay ?? order.Total);
                this.Order.TaxAmount = new Amount(order.Tax1 + order.Tax2); // Tax included in order amount
                this.Order.Items = new List<Item>(order.Lines.Count);

                foreach (var line in order.Lines) {
                    this.Order.Items.Add(new Item(line));
                }

                return Helper.Call<SessionResponse>("session", this);
            } catch (Exception ex) {
                Helper.Log("error while create session: " + ex.Message);
                ExceptionLog.Log("error while create session", ex);
                throw;
            }
        }
    }
}
