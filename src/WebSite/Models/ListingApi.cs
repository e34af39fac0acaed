using Oblelor.Models;
using System.Collections.Generic;

namespace WebSite.Models
{
    /// <summary>
    /// One page of a product listing with breadcrumb, paging and attribute filters.
    /// </summary>
    public class ListingApi
    {
        public class Link
        {
            public string Title;
            public string Url;
        }

        public string Title;
        public List<Link> Breadcrumb;
        public List<ProductApi> Products;
        public PagingApi Paging;
        public string UrlCategoryImage;
        public string UrlBrandImg; // Pour les pages Brand

        public List<Oblelor.Models.ProductListing.AttributFilters> FilterByAttribs { get; set; }
    }
}
