using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Pos.Shared;
using WebSite.Api;

namespace Oblelor.Api.Ecommerce
{
    public class EcommercePublic
    {
        /// <summary>
        /// Categories stays null until set by the export. Stores is set only when more than one
        /// store is visible online.
        /// </summary>
        public List<ApiCategories.CategoryData> Categories;
        public List<StorePublic> Stores;
        public List<ApiCategories.CategoryData> Brands = new List<ApiCategories.CategoryData>();
        public List<ProductPublic> Products = new List<ProductPublic>();
    }

    public class ProductPublic
    {
        public int Id { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// The default category, when set, comes first and is not repeated. The rest keep their
        /// original order.
        /// </summary>
        public List<int> IdCategories { get; set; }
        public string Url { get; set; }
        public string UrlImage { get; set; }
        public string BarCode { get; set; }
        /// <summary>
        /// Attributes, Matrix and Variants stay null when empty.
        /// </summary>
        public List<Variant> Attributes;
        public List<Variant> Matrix;
        /// <summary>
        /// Serialized as the enum name. Set only when Volume is positive; otherwise the default
        /// value is kept.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public BulkUnit Unit { get; set; }
        public decimal Volume { get; set; }
        public decimal Price { get; set; }
        /// <summary>
        /// Stays 0 when no promotion changes the price.
        /// </summary>
        public decimal PriceDiscount { get; set; }
        public string Promotion { get; set; }
        public List<ProductPublic> Variants;

        public ProductPublic(Product product)
        {
            Id = product.Id;
            Title = product.Title;
            Description = product.Description;
            IdCategories = new List<int>();
            IdCategories.AddRange(product.IdCategories);
            if (product.IdCategoryDefault != 0)
            {
                IdCategories.Remove(product.IdCategoryDefault);
                IdCategories.Insert(0, product.IdCategoryDefault);
            }
            UrlImage = product.PictureUrl;
            Url = product.GetUrl(null);
            BarCode = product.BarCode;
            
            Volume = product.Volume;
            if (Volume > 0)
                Unit = product.Unit;
            
            Price = product.Price;
            IdBrand = product.IdCategoryBrand;
        }

        public int IdBrand { get; set; }

        public string Description { get; set; }

        public int InStock { get; set; }
        public Dictionary<int,int> InStockPerStore { get; set; }
    }

    public class StorePublic
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Info { get; set; }
        public string UrlLogo { get; set; }

        public StorePublic(Store store)
        {
            Id = store.Id;
            Name = store.NameNotNull;
            Info = store.PrintTop;
            UrlLogo = store.UrlLogo;
        }
    }

    public struct Variant
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public HashSet<ushort> IdsVal { get; set; }
        public string Value { get; set; }

        public Variant(Attribut attrib, HashSet<ushort> values)
        {
            Title = attrib.Name;
            Id = attrib.Id;
            // An empty string, never null, when the values have no text.
            Value = attrib.GetValueStr(values, null) ?? string.Empty;
            IdsVal = values; 
        }
    }

}
