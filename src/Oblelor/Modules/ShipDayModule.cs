using Oblelor.Database;
using Pos.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Oblelor.Modules
{
    // https://api.shipday.com/docs#tag/insert-a-new-order/POST/orders
    public class ShipDayModule
    {

        private readonly Pos.Shared.Settings _settings;
        private readonly ShipDayModuleSettings _shipDayModuleSettings;
        private readonly ILogDebug _log;
        public ShipDayModule(Pos.Shared.Settings settings, ShipDayModuleSettings shipDayModuleSettings, ILogDebug log)
        {
            _settings = settings;
            _shipDayModuleSettings = shipDayModuleSettings;
            _log = log;
        }
        public ShipDayOrder TransactionToShipDayOrder(Transaction transaction)
        {
            // Throws AddressNotSet when no shipping address exists, before anything is sent.
            var res = new ShipDayOrder() {orderNumber = transaction.IdStr};
            var customer=        transaction.Customer;

            res.customerName = customer.Name;
            var address = transaction.GetShippingAddress();
            if (address == null)
                throw new OblelorException("AddressNotSet");
            res.customerAddress = address.ToSingleLine();
            // The address phone wins, and the customer phone or cell is the fallback.
            res.customerPhoneNumber = address.Phone ?? customer.GetPhoneOrCell();
            // The whole cart is sent as a single line: quantity is 1 and unitPrice is
            // the item subtotal. For 3 items totalling 30, that reads as quantity 1 at 30.
            res.orderItems.Add(new ShipDayOrderItem()
            {
                quantity = 1,
                name = "articles",
                unitPrice = transaction.SubTotalItem
            });
            // The two tax amounts are summed into one field.
            res.tax = transaction.Tax1 + transaction.Tax2;
            res.deliveryFee = transaction.ShippingCost;
            res.totalOrderCost = transaction.Total;

            res.restaurantName = _settings.Name;
            res.restaurantAddress = _settings.Address;
            res.restaurantPhoneNumber = _settings.Phone;

            
            return res;
        }

        /// <summary>
        /// Returns the raw response body whether the order succeeded or not. Only a successful
        /// response with success = true records tracking on the transaction.
        /// </summary>
        public async Task<string> SendRequestOrder(Transaction transaction)
        {
            
            try
            {
                using (var response = await SendRequest(TransactionToShipDayOrder(transaction)))
                {
                    var content = await response.Content.ReadAsStringAsync();
                    if (response.IsSuccessStatusCode)
                    {
                        var res = content.DeSerializedJson<ShipDayInsertOrderResponse>();
                        if (res.success)
                        {
                            transaction.SetShippingTracking("ShipDay: #" + res.orderId);
                            _log.Log(new
                            {
                                transaction.Id,
                                res.orderId
                            });
                        }
                        else
                        {
                            LogError(transaction, content);
                        }
                      
                    }
                    else
                    {
                        LogError(transaction, content);
                    }

                    return content;
                }
            }
            catch (Exception e)
            {
                // Network failures and a missing address are logged and then rethrown.
                LogError(transaction, e.Message);
                throw;
            }

        }

        private void LogError(Transaction transaction, string result)
        {

            _log.Log(new { transaction.Id, Error = result });
        }

        private async Task<HttpResponseMessage> SendRequest(ShipDayOrder order)
        {
            using (var client = new HttpClient())
            {
                using (var request = new HttpRequestMessage
                {
                    Method = HttpMethod.Post,
                    RequestUri = new Uri("https://api.shipday.com/orders"),
                    Headers =
                    {
                        {"accept", "application/json"},
                        {"Authorization", "Basic " + _shipDayModuleSettings.ApiKey},
                    },
                    Content = new StringContent(order.SerializedJson())
                    {
                        Headers =
                        {
                            ContentType = new MediaTypeHeaderValue("application/json")
                        }
                    }
                })
                {
                    // The response is returned after the client is disposed. The caller owns and
                    // disposes it.
                    return await client.SendAsync(request); 
                }
            }
        }

        public class ShipDayModuleSettings
        {
            public bool IsEnable { get; set; }
            public string ApiKey { get; set; }
            public HashSet<DeliveryOption> DeliveryOptionsSupported = new HashSet<DeliveryOption>() { DeliveryOption.ShipDay };

            public bool IsMatch(DeliveryOption option)
            {
                // Both conditions are required: the module must be enabled and the option must be
                // supported.
                return IsEnable && DeliveryOptionsSupported.Contains(option);
            }


        }

        /// <summary>
        /// Lower-case property names match the JSON field names the service expects.
        /// </summary>
        public class ShipDayOrder
        {
            public string orderNumber { get; set; }
            public string customerName { get; set; }
            public string customerAddress { get; set; }
            public string customerEmail { get; set; }
            public string customerPhoneNumber { get; set; }
            public string restaurantName { get; set; }
            public string restaurantAddress { get; set; }
            public string restaurantPhoneNumber { get; set; }
            public List<ShipDayOrderItem> orderItems { get; set; } = new List<ShipDayOrderItem>();
            public decimal tax { get; set; }
            public decimal deliveryFee { get; set; }
            public decimal totalOrderCost { get; set; }
        }
        public class ShipDayOrderItem
        {
            public int quantity { get; set; }
            public string name { get; set; }
            public decimal unitPrice { get; set; }
        }

        public class ShipDayInsertOrderResponse
        {
            public bool success;
            public int orderId;
        }

    }
}
