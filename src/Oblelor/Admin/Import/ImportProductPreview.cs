using System;
using System.Collections.Generic;
using System.Linq;
using Pos.Shared;

namespace Oblelor.Admin.Import
{
    public class ImportProductPreview
    {
        public int IdOblelor { get; set; }
        public string Ref { get; set; }
        public string Matrix { get; set; }

        public ProductType Type { get; set; } = ProductType.InventoryProduct;

        public bool IsVisible { get; set; } = true;

        public bool? IsVisibleIfOutOfStock { get; set; }

        public ImportBrandPreview Brand { get; set; }

        public ImportSupplierPreview Supplier { get; set; }
        public StringMultiCulture Description { get; set; }
        public StringMultiCulture Url { get; set; }

        public StringMultiCulture Title { get; set; }

        public List<ImportProductVariant> Variants { get; set; }
        public List<ImportImage> Images;

        public decimal Price { get; set; }
        public decimal Cost { get; set; }

        public decimal Inventory { get; set; }
        public string CodeSupplier { get; set; }

        public string Barcode { get; set; }
        public string Code { get; set; }

        public ImportCategoryWithParent Category { get; set; }

        public StringMultiCulture MetaTitle { get; set; }
        public StringMultiCulture MetaDescription { get; set; }
        public StringMultiCulture MetaKeywords { get; set; }

        /// <summary>
        /// Stricter than ProductGenericImporter.IsValidBarcode: digits only, 6 to 15 characters.
        /// For example "012345" passes while "12345" and "A12345" fail.
        /// </summary>
        public static bool IsValidBarcode(string input)
        {
            if (input == null || input.Trim().Length == 0)
            {
                return false;
            }
            return input.All(char.IsDigit) && input.Length >= 6 && input.Length < 16;                
        }

        /// <summary>
        /// Falls back from title to Ref to the numeric id, so the text is never null even for an
        /// empty preview.
        /// </summary>
        public override string ToString()
        {
            return Title?.ToString() ?? Ref ?? IdOblelor.ToString();
        }
    }
}
