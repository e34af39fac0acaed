using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Oblelor.Models.LdJson
{
    [DataContract]
    public class ItemList
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "@context", DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Include)]
        public string Context = "http://schema.org/";

        [Newtonsoft.Json.JsonProperty(PropertyName = "@type")]
        public string Type = "ItemList";

        [Newtonsoft.Json.JsonProperty("itemListElement")]
        public List<WebSite.Models.LdJson.Product> List = new List<WebSite.Models.LdJson.Product>();

    }
}
