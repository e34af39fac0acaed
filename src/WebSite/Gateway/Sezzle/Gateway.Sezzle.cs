using System;
using System.Collections.Generic;
using System.Web;
using Newtonsoft.Json;
using Pos.Shared;

namespace WebSite.Gateway.Sezzle {
    // Types of the Sezzle API request/response

    public class SezzleCustomer {
        [JsonProperty("email")]
        public string Email { get; set; }
        [JsonProperty("first_name")]
        public string FirstName { get; set; }
        [JsonProperty("last_name")]
        public string LastName { get; set; }
        [JsonProperty("phone")]
        public string Phone { get; set; }
        [JsonProperty("billing_address")]
        public Address BillingAddress { get; set; }
        [JsonProperty("shipping_address")]
        public Address ShippingAddress { get; set; }
    }

    /// <summary>
    /// Serializes a shared address in the API's field names. Name and PhoneNumber stay null unless
    /// set afterwards.
    /// </summary>
    public class Address {
        public Address(Pos.Shared.Address address) {
            Street = address.Street1;
            Street2 = address.Street2;
            City = address.Locality;
            State = address.Region;
            // The full region name is preferred. The 2-letter code is used only when the name is
            // blank.
            if(string.IsNullOrWhiteSpace(State)) {
                State = address.RegionCode;
            }
            PostalCode = address.PostalCode;
            CountryCode = address.CountryCode;
        }

        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("street")]
        public string Street { get; set; }
        [JsonProperty("street2")]
        public string Street2 { get; set; }
        [JsonProperty("city")]
        public string City { get; set; }
        [JsonProperty("state")]
        public string State { get; set; }
        [JsonProperty("postal_code")]
        public string PostalCode { get; set; }
        [JsonProperty("country_code")]
        public string CountryCode { get; set; }
        [JsonProperty("phone_number")]
        public string PhoneNumber { get; set; }
    }

    public class Order {
        [JsonProperty("reference_id")]
        public string ReferenceId { get; set; }
        [JsonProperty("description")]
        public string Description { get; set; }
        /// <summary>
        /// Every order is sent with CAPTURE intent unless a caller changes it.
        /// </summary>
        [JsonProperty("intent")]
        public string Intent { get; set; } = "CAPTURE";
        [JsonProperty("order_amount")]
        public Amount OrderAmount { get; set; }
        [JsonProperty("shipping_amount")]
        public Amount ShippingAmount { get; set; }
        [JsonProperty("tax_amount")]
        public Amount TaxAmount { get; set; }
        [JsonProperty("items")]
        public List<Item> Items { get; set; }
    }

    public struct Amount {
        [JsonProperty("amount_in_cents")]
        public int AmountInCents { get; set; }
        [JsonProperty("currency")]
        public string Currency { get; set; }
        /// <summary>
        /// Currency is always CAD. The cast truncates: 1.999 becomes 199 cents, -1.999 becomes
        /// -199.
        /// </summary>
        public Amount(decimal amount) {
            AmountInCents = (int)(amount * 100);
            Currency = "CAD";
        }
    }

    public class Item {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("sku")]
        public string Sku { get; set; }
        [JsonProperty("quantity")]
        public int Quantity { get; set; }
        [JsonProperty("price")]
        public Amount Price { get; set; }
        public Item() { }
        public Item(OrderLine orderLine) {
            Name = orderLine.GetTitle();
            Sku = orderLine.Product.CodeOrBarcodeOrId;
            // Quantity is rounded up to a whole unit and the unit price derived from the subtotal.
            // For 2.3 kg at 6.90, Quantity is 3 and Price is 230 cents, so 3 × 230 still equals
            // 690.
            Quantity = (int)Math.Ceiling(orderLine.Quantity);
            Price = new Amount(Util.SafeDivision(
                orderLine.SubTotal, Quantity
            ));
        }
    }
}
