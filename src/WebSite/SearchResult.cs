using System.Collections.Generic;

namespace WebSite
{
    /// <summary>
    /// Search hit that can hold several products grouped into one result.
    /// </summary>
    public class SearchResult
    {
        public int Score;
        private List<Pos.Shared.Product> _mutlipleProducts;
        private Pos.Shared.Product _productEffective;
        public SearchResult(Pos.Shared.Product product, int score = 0)
        {
            _productEffective = product;
            Score = score;
        }

        /// <summary>
        /// Combines grouped products on first access and caches the result; adding a product clears
        /// the cache.
        /// </summary>
        public Pos.Shared.Product Pro
        {
            get
            {
                if (_productEffective != null)
                    return _productEffective;

                return _productEffective = Pos.Shared.ProductUtil.Combine(_mutlipleProducts);
            }
        }

        public void AddProduct(Pos.Shared.Product product)
        {
            if (product == null)
                return;

            // The single initial product is moved into the list the first time another product is
            // added.
            if (_mutlipleProducts == null)
            {
                _mutlipleProducts = new List<Pos.Shared.Product>();
                if (_productEffective != null)
                    _mutlipleProducts.Add(_productEffective);
            }

            _mutlipleProducts.Add(product);
            _productEffective = null;
        }

        public bool HasMultipleProducts => _mutlipleProducts != null && _mutlipleProducts.Count > 1;
    }
}
