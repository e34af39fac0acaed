using System;
using System.Collections.Generic;
using Pos.Shared;

namespace Oblelor.Admin.Import
{
    /// <summary>
    /// In-memory indexes of products by barcode, code and reference, compared case-insensitively
    /// with the current culture.
    /// </summary>
    public class ProductLookup
    {
        private readonly Dictionary<string, Product> _lookupByBarcode = new Dictionary<string, Product>(StringComparer.CurrentCultureIgnoreCase);
        private readonly Dictionary<string, Product> _lookupByCode = new Dictionary<string, Product>(StringComparer.CurrentCultureIgnoreCase);
        private readonly Dictionary<string, Product> _lookupByRef = new Dictionary<string, Product>(StringComparer.CurrentCultureIgnoreCase);

        public ProductLookup()
        {
        }

        public ProductLookup(DatabaseProduct db)
        {
            Init(db);
        }

        public void Init(DatabaseProduct db)
        {
            foreach (var product in db.Find())
            {
                AddProduct(product);
            }
        }

        /// <summary>
        /// Later products overwrite earlier ones on an equal key. CodeRef and the numeric
        /// IdReference share one dictionary, so a CodeRef of "42" and an IdReference of 42 collide.
        /// </summary>
        public void AddProduct(Product product)
        {
            foreach (var barcode in product.BarcodesParsed)
            {
                _lookupByBarcode[barcode] = product;
            }

            if (!string.IsNullOrWhiteSpace(product.Code))
            {
                _lookupByCode[product.Code] = product;
            }

            if (!string.IsNullOrWhiteSpace(product.CodeRef))
            {
                _lookupByRef[product.CodeRef] = product;
            }

            if (product.IdReference != 0)
            {
                _lookupByRef[product.IdReference.ToString()] = product;
            }
        }

        /// <summary>
        /// Blank keys always return null instead of looking up an empty entry.
        /// </summary>
        public Product GetByBarcode(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode))
            {
                return null;
            }
            return _lookupByBarcode.GetValueOrDefault(barcode);
        }

        public Product GetByCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return null;
            }
            return _lookupByCode.GetValueOrDefault(code);
        }

        public Product GetByRef(string @ref)
        {
            if (string.IsNullOrWhiteSpace(@ref))
            {
                return null;
            }
            return _lookupByRef.GetValueOrDefault(@ref);
        }

        /// <summary>
        /// Looks the id up as its decimal text, matching how AddProduct stores IdReference.
        /// </summary>
        public Product GetByRef(int referenceId)
        {
            return _lookupByRef.GetValueOrDefault(referenceId.ToString());
        }
    }
}
