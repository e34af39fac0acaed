using Oblelor.Api;
using Newtonsoft.Json;
using Pos.Shared;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Web;

namespace Oblelor.Admin.Api
{
    public class ApiBrandListing : ApiBaseJson
    {
        public ApiBrandListing()
            : base(true)
        {
        }
        public override string HandlerPath { get { return "api/brand-listing"; } }
        public override object _ProcessRequest(HttpContext context)
        {
            context.Response.Cache.SetCacheability(System.Web.HttpCacheability.Public);
            context.Response.Cache.SetExpires(DateTime.Today.AddMinutes(1));

            int limit = Util.StrToInt(context.Request.QueryString["limit"], 0);
            // A limit of 0 means no limit, so every brand with products is returned.
            if (limit == 0) limit = Int32.MaxValue;

            List<BrandListing> result = new List<BrandListing>();
            List<Category> brands = Db.Categories.FindByType(CategoryType.Brand).Where(c => c.IsVisibleOnline).ToList();
            // Only brands visible online get a counter, so TryGetValue below skips products of any
            // other brand.
            Dictionary<int, int> categoryProductCount = brands.ToDictionary(c => c.Id, _ => 0);
            foreach (var p in Pos.Shared.Product.AllWebSite())
            {
                if (categoryProductCount.TryGetValue(p.IdCategoryBrand, out int count))
                    categoryProductCount[p.IdCategoryBrand] = count + 1;
            }
            // Drops brands with no web products; every brand left has a key, so the indexer
            // lookups after this cannot throw.
            brands.RemoveAll(c => categoryProductCount[c.Id] == 0);
            // Keeps the `limit` brands with the most products, then sorts only those by title.
            // With limit 2 and counts A=5, B=9, C=1, it returns A then B.
            foreach (Category cat in brands.OrderByDescending(c => categoryProductCount[c.Id]).Take(limit).OrderBy(c => c.Title))
            {
                result.Add(new BrandListing(cat, cat.GetUrl(), categoryProductCount[cat.Id]));
                if (result.Count == limit)
                    break;
            }
            return result;
        }
        public class BrandListing
        {
            [DataMember]
            public int Id { get; set; }
            [DataMember]
            public string Name { get; set; }
            [DataMember]
            public string Url { get; set; }
            [DataMember]
            public int Count { get; set; }
            public BrandListing(Category category, string url, int count)
            {
                Id = category.Id;
                Name = category.Title;
                Url = url;
                Count = count;
            }
        }
    }
}
