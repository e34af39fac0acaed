using Newtonsoft.Json;
using System.Collections.Generic;

namespace WebSite.Models
{
    /// <summary>
    /// Light product view for the storefront.
    /// </summary>
    public class MiniProduct
    {
        public int Id;
        public string Title;
        public string Url;
        public decimal InStock;
        public bool IsInStock => InStock > 0;

        public IEnumerable<int> Photos;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string UrlImage;
        /// <summary>
        /// NullValueHandling has no effect on decimals and bools, so Price, PriceDiscount and Soon
        /// are always written.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public decimal Price;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public decimal PriceDiscount;
        public bool CanBeAddedToCart;
        public bool CannotBeShipped;

        public bool IsRequiredAmount;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool Soon;

        /// <summary>
        /// Attribute values are keyed by attribute id; Attribs and Filters hold a set of values for
        /// each attribute.
        /// </summary>
        public Dictionary<int, ushort> Attrib;
        public Dictionary<int, HashSet<ushort>> Attribs;
        public Dictionary<int, HashSet<ushort>> Filters;
        public List<ProductApi.ProductSpecification> Specifications { get; set; }
    }

    public class MiniAttrib
    {
        public int Id;
        public string Title;
        public List<MiniAttribValue> Values;
    }
    public class MiniAttribValue
    {
        public int Id;
        public string Text;
        public string UrlImage;
    }
}
