using System;
using System.Linq;
using Pos.Shared;
using WebSite.Admin.import;

namespace Oblelor.Admin.Import
{
    /// <summary>
    /// Importer capable to generate import statistics and update to different object types
    /// </summary>
    public class ProductGenericImporter: GenericImporterBase
    {
        public ImportOptionsProduct ImportOptions;
        public const string ErrorInvalidBarCode = "Code à barres invalide";
        public const string ErrorInvalidPrice = "Prix invalide";

        private readonly ProductLookup _lookup = new ProductLookup();

        public ProductGenericImporter(IDatabase db, ImportOptionsProduct options): base(db, ObjectType.Product)
        {
            ImportOptions = options;
            _lookup.Init(new DatabaseProduct(db.Products, db.Settings));
        }

        /// <summary>
        /// Matches by barcode only; with any other matching mode the row is recorded as an error.
        /// An unmatched barcode creates a new product holding that barcode.
        /// </summary>
        public void Import(ProductFields fields)
        {
            CurrentDataField = fields;

            // Mutates the shared options object, so after the first row its Matching stays
            // ByBarcode.
            if (ImportOptions.Matching == MatchingOption.NotDefined)
            {
                ImportOptions.Matching = MatchingOption.ByBarcode;
            }
            Product product;
            if (ImportOptions.Matching == MatchingOption.ByBarcode)
            {
                if (IsValidBarcode(fields.BarCode))
                {
                    var existingProduct = _lookup.GetByBarcode(fields.BarCode);
                    if (existingProduct == null)
                    {
                        existingProduct = new Product(true, Db);
                        existingProduct.Barcodes = fields.BarCode;
                    }

                    product = existingProduct; 
                }
                else
                {
                    AddError(ErrorInvalidBarCode);
                    return;
                }
            }
            else
            {
                AddError("Pas de matching assigné");
                return;
            }

            // Don't update memory, it will become polluted (since it's a single instance running in the server)
            if (ImportOptions.IsPreview)
            {
                // The lookup holds live product instances, so the preview works on a copy.
                product = product.Clone();
            }
            
            if (fields.TitleFr != null)
            {
                product.TitleFr = fields.TitleFr;
            }

            if(fields.Category != null)
            if (!ImportOptions.IsPreview)
            {
                    product.IdCategoryDefault = ImportCategoryHelper.GetCategory(fields.Category, CategoryType.Department, null, 1);
            }

            if (fields.Price != null)
            {
                product.Price = fields.Price.Value;
            }
            
            // A product with Id 0 is treated as new when deciding whether the options skip it.
            if(SkipIfNeeded(product.Id == 0, ImportOptions))
            {
                return;
            }

            if (!ImportOptions.IsPreview)
            {
                product.Save();
            }
            // Registers the product even in preview, so a later row with the same barcode matches
            // it instead of creating another one.
            _lookup.AddProduct(product);
        }

        /// <summary>
        /// Accepts any length of letters and digits, which is looser than
        /// ImportProductPreview.IsValidBarcode.
        /// </summary>
        public bool IsValidBarcode(string input)
        {
            if (input == null || input.Trim().Length == 0)
            {
                return false;
            }
            return input.All(char.IsLetterOrDigit);
        }
    }
}
