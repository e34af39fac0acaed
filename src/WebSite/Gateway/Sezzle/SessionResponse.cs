using Newtonsoft.Json;

namespace WebSite.Gateway.Sezzle {
    /// <summary>
    /// Reply to session creation. Order.CheckoutUrl is the hosted checkout address for the
    /// customer.
    /// </summary>
    public class SessionResponse {
        [JsonProperty("uuid")]
        public string Uuid { get; set; }

        [JsonProperty("order")]
        public SessionResponseOrder Order { get; set; }

        public SessionResponse() { }
    }

    public class SessionResponseOrder {
        [JsonProperty("uuid")]
        public string Uuid { get; set; }
        [JsonProperty("checkout_url")]
        public string CheckoutUrl { get; set; }
    }
}
