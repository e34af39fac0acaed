using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Pos.Shared;

namespace WebSite.Models.LdJson {
    /// <summary>
    /// schema.org Product markup. With [DataContract], Newtonsoft serializes only the members
    /// marked DataMember or JsonProperty.
    /// </summary>
    [DataContract]
    public class Product {
        [JsonProperty(PropertyName = "@context", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string context = "http://schema.org/";
        [JsonProperty(PropertyName = "@type")]
        public string type = "Product";
        [DataMember]
        public string name;
        [DataMember]
        public List<string> image;
        [DataMember]
        public string description;
        [DataMember(EmitDefaultValue = false)]
        public string brand;
        [DataMember(EmitDefaultValue = false)]
        public string sku;
        [DataMember(EmitDefaultValue = false)]
        public string mpn;
        [DataMember(EmitDefaultValue = false)]
        public string gtin13;
        [DataMember(EmitDefaultValue = false)]
        public string model;
        [DataMember]
        public Offer offers;

        public Product(Pos.Shared.Product product) {
            name = product.Title;
            image = product.Pictures.Select(idPicture => Pos.Shared.Product.GetUrlPicture(idPicture, product.Title)).ToList();
            description = Util.HtmlToString(product.Description);
            brand = product.CategoryBrandStr;
            // gtin13 is set only for a 13-character barcode, while mpn gets the barcode whatever
            // its length.
            if (!string.IsNullOrEmpty(product.BarCode) && product.BarCode.Length == 13) {
                gtin13 = product.BarCode;
            }
            mpn = product.BarCode;
            // Falls back to the product id when there is no code.
            sku = string.IsNullOrWhiteSpace(product.Code) ? product.Id.ToString() : product.Code;
            model = product.TitleExtra;
            offers = new Offer();
            // Combined products become an AggregateOffer with a price range and a count; others
            // get a single price.
            if (product.IsCombine) {
                offers.type = "AggregateOffer";
                offers.lowPrice = product.Price;
                offers.highPrice = product.PriceMax;
                offers.offerCount = product.GetProductsSameGroup()?.Count ?? 0;
            }
            else {
                offers.price = product.Price;
            }
            offers.url = product.GetUrl();
            offers.availability = product.AvailabilityTag;
        }
    }

    [DataContract]
    public class Offer {
        [JsonProperty(PropertyName = "@type")]
        public string type = "Offer";
        /// <summary>
        /// EmitDefaultValue false leaves out zero and null values, so a price of 0 is not written.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public decimal price;
        [DataMember]
        public string priceCurrency = "CAD";
        [DataMember(EmitDefaultValue = false)]
        public decimal lowPrice;
        [DataMember(EmitDefaultValue = false)]
        public decimal highPrice;
        [DataMember(EmitDefaultValue = false)]
        public int offerCount;
        [DataMember(EmitDefaultValue = false)]
        public string availability;
        [DataMember(EmitDefaultValue = false)]
        public string url;
    }
}
