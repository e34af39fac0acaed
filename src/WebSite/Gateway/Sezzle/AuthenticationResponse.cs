using Newtonsoft.Json;
using System;

namespace WebSite.Gateway.Sezzle {
    /// <summary>
    /// Reply of the authentication call; Auth reads only Token.
    /// </summary>
    public class AuthenticationResponse {
        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("expiration_date")]
        public DateTime ExpirationDate { get; set; }

        [JsonProperty("merchant_uuid")]
        public string MerchantGuid { get; set; }
    }
}
