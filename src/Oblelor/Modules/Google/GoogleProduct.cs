using Oblelor.Database;
using Newtonsoft.Json;
using Pos.Shared;

namespace Oblelor.Modules.Google
{
    /// <summary>
    /// Item shape for Google tag JSON; property names follow the item_* keys of that format.
    /// </summary>
    public class GoogleProduct
    {
        [JsonProperty("item_id")]
        public string Id { get; set; }

        [JsonProperty("item_name")]
        public string Name { get; set; }

        [JsonProperty("discount")]
        public decimal? Discount { get; set; }

        [JsonProperty("item_brand")]
        public string Brand { get; set; }

        [JsonProperty("item_category")]
        public string Category1 { get; set; }

        [JsonProperty("item_category2")]
        public string Category2 { get; set; }

        [JsonProperty("item_category3")]
        public string Category3 { get; set; }

        [JsonProperty("item_category4")]
        public string Category4 { get; set; }

        [JsonProperty("item_category5")]
        public string Category5 { get; set; }

        [JsonProperty("item_variant")]
        public string Variant { get; set; }

        [JsonProperty("price")]
        public decimal Price { get; set; }

        [JsonProperty("quantity")]
        public int Quantity { get; set; } = 1;

        public GoogleProduct(Product product, DatabaseCategory categorySudBd, string lang)
        {
            // Combined products are reported under their online group key so variants share one
            // id.
            Id = product.IsCombine ? product.GroupByKeyOnline : product.Id.ToString();
            Name = product.GetTitleNoExtra(lang);
            Price = product.Price;
            Brand = product.CategoryBrand?.GetTitle(lang);
            Variant = product.GetTitleExtra(lang);
            SetCategories(product, categorySudBd, lang);
        }

        void SetCategories(Product product, DatabaseCategory categorySudBd, string lang)
        {
            var category = categorySudBd.Get(product.IdCategoryDefault);
            // Products without a default category, or filed at the root, get no categories.
            if (category == null || category.IsRoot()) return;
            var parents = category.CategoryParents;
            // Parent order is reversed so the list runs top-down, then the category itself is
            // appended last.
            parents.Reverse();
            parents.Add(category);
            using (var e = parents.GetEnumerator())
            {
                e.MoveNext();
                if (e.Current == null) return;
                // The root is skipped so Category1 is the first real level; at most five levels
                // are kept, deeper ones dropped.
                if (e.Current.IsRoot()) e.MoveNext();
                if (e.Current == null) return;
                Category1 = e.Current.GetTitle(lang);
                if (e.MoveNext())
                {
                    Category2 = e.Current.GetTitle(lang);
                    if (e.MoveNext())
                    {
                        Category3 = e.Current.GetTitle(lang);
                        if (e.MoveNext())
                        {
                            Category4 = e.Current.GetTitle(lang);
                            if (e.MoveNext())
                            {
                                Category5 = e.Current.GetTitle(lang);
                            }
                        }
                    }
                }
            }
        }
    }
}
