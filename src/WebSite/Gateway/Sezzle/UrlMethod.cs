using Newtonsoft.Json;
using System;

namespace WebSite.Gateway.Sezzle {
    /// <summary>
    /// Link given to Sezzle; the constructor always sets GET.
    /// </summary>
    public struct UrlMethod {
        public UrlMethod(Uri uri) {
            Href = uri.ToString();
            Method = "GET";
        }

        [JsonProperty("href")]
        public string Href { get; set; }

        [JsonProperty("method")]
        public string Method { get; set; }
    }
}
