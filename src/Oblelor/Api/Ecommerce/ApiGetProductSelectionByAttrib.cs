using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Oblelor.Api.Ecommerce.AttribSelection;
using Oblelor.Database;
using Pos.Shared;
using WebSite;
using WebSite.Models;

namespace Oblelor.Api.Ecommerce
{
    /// <summary>
    /// For one queried attribute, lists each value that still matches products under the current
    /// category and filters. Each value comes with a count and a link, and sample products can be
    /// added.
    /// </summary>
    public class ApiProductSelectionByAttrib : ApiObjectWithSession<ApiProductSelectionByAttribRequest,
        ApiProductSelectionByAttribResponse>
    {
        readonly ApiProductSelectionByAttribResponse _response = new ApiProductSelectionByAttribResponse();
 
        ApiProductSelectionByAttribRequest _request;
        Attribut _attribQuery;

        public ApiProductSelectionByAttrib() 
            : base("api/ecommerce/product/search/attrib")
        {
        }
        
        public override ApiProductSelectionByAttribResponse Process(ApiProductSelectionByAttribRequest input)
        {
            _request = input;
            _attribQuery = Db.Attributs.GetNotNull(input.IdAttribQuery);
            _response.IdAttrib = input.IdAttribQuery;
            _response.AttribName = _attribQuery.Name;
            // Runs before any product matching, so a filter with no values throws here.
            SetResponseActiveFilter();
                
            // This is a lazy query. It is enumerated again for the total, for each value's count
            // and for the samples, so the product source and filters run each time.
            var products = FindMatchingProducts();
            var urlBase = GetUrlBase();
            _response.UrlViewAll = urlBase.ToUrl();
            _response.TotalCount = products.Count();
            foreach (var attributValue in _attribQuery.ValuesSorted)
            {
                int count = products.Where(p =>
                    p.IsAttributSetOrInherited(_attribQuery, attributValue.Id, true)).Count();
                // Values with no matching product produce no option.
                if (count == 0)
                    continue;
                string urlFilter = urlBase.ToUrlWithAttribut(_attribQuery.Id,attributValue.Id);
                var filter = new AttribFilterChoice
                {
                    IdAttributValue = attributValue.Id,
                    Title = attributValue.Title,
                    NbProducts = count,
                    Url = urlFilter
                };
                (_response.Options ?? (_response.Options = new List<AttribFilterChoice>())).Add(filter);
            }

            // A single option covering every product would not narrow anything, so options are
            // dropped. For example, if all 12 products are Red, Options becomes null.
            if (_response.Options?.Count == 1)
            {
                if (_response.Options.First().NbProducts == _response.TotalCount)
                {
                    _response.Options = null;
                }
            }

            if (input.NbProductsSample > 0)
            {
                var context = SessionVariable.CurrentOrder;
                // Can be in stock or OrderWhenOutOfStock
                var sampleProducts = products
                    .OrderByDescending(p => p.IsInStock(context))
                    .ThenBy(p => Guid.NewGuid())
                    .Take(input.NbProductsSample);
                
                _response.SampleProducts = sampleProducts.Select(p 
                    => new ProductApi(p, Culture.Lang, context)).ToList();
            }

            return _response;
        }

        private IEnumerable<Product> FindMatchingProducts()
        {
            IEnumerable<Product> products = Product.AllWebSite();

            // An IdCategory of 0 means no category restriction.
            if (_request.IdCategory != 0)
            {
                products = products.Where(p => p.IdCategoriesComplete.Contains(_request.IdCategory));
            }
            if (_request.AttribsFiltered != null)
            {
                foreach (var attribFilter in _request.AttribsFiltered)
                {
                    // Filters combine as AND across attributes. Within one attribute, any listed
                    // value matches.
                    products = products.Where(p => p.HasAnyAttribValue(Db.Attributs.GetNotNull(attribFilter.IdAttrib), attribFilter.Values));
                }
            }

            return products;

        }

        void SetResponseActiveFilter()
        {
            if (_request.AttribsFiltered == null)
                return;

            _response.ActiveFilters = new List<AttribFilterActive>();
            foreach (var attribsFiltered in _request.AttribsFiltered)
            {
                if (attribsFiltered.Values == null || attribsFiltered.Values.Count == 0)
                    throw new OblelorException("AttribsFiltered.Values not set");
         
                var activeFilter = new AttribFilterActive();
                activeFilter.IdAttrib = attribsFiltered.IdAttrib;
                var attrib = Db.Attributs.GetNotNull(attribsFiltered.IdAttrib);
                activeFilter.Title = attrib.Name;
                activeFilter.Values = new List<IdAttribValueTitle>();

                foreach (var value in attribsFiltered.Values)
                {
                    activeFilter.Values.Add(new IdAttribValueTitle
                    {
                        IdAttributValue = value,
                        Title = attrib.GetValueStr(value, null)
                    });
                }

                _response.ActiveFilters.Add(activeFilter);
            }
        }

        ProductListing GetUrlBase()
        {
            var productsSearch = new ProductListing(Db);

            productsSearch.IdCategory = _request.IdCategory;
            productsSearch.AttributFilters = new HashSet<ProductListing.IdAttributValue>();
            if(_request.AttribsFiltered != null)
            foreach (var filter in _request.AttribsFiltered)
            {
                // Null Values are skipped here, although SetResponseActiveFilter has already
                // thrown for them.
                if (filter.Values != null)
                    foreach (var selected in filter.Values)
                    {
                        productsSearch.AttributFilters.Add(new ProductListing.IdAttributValue(filter.IdAttrib, selected));
                    }
            }

            return productsSearch;
        }
    }

    [DataContract()]
    public class ApiProductSelectionByAttribRequest
    {
        [DataMember(Name = "idCategory")]
        public int IdCategory { get; set; }
        [DataMember(Name = "attribsFiltered")]
        public List<IdAttribValues> AttribsFiltered { get; set; }
        [DataMember(Name = "idAttribQuery")]
        public int IdAttribQuery { get; set; }
        [DataMember(Name = "nbProductsSample")]
        public int NbProductsSample { get; set; }
    }

    [DataContract()]
    public struct IdAttribValues
    {
        [DataMember(Name = "idAttrib")]
        public int IdAttrib;
        /// <summary>
        /// Attribute value ids; any of them matches.
        /// </summary>
        [DataMember(Name = "values")]
        public List<ushort> Values;

        public IdAttribValues()
        {
            IdAttrib = 0;
            Values = null;
        }

        public IdAttribValues(int idAttrib)
        {
            Values = null;
            IdAttrib = idAttrib;
        }
    }
}
