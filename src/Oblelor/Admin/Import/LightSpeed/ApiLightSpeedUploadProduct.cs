using System.IO;
using System.Text;
using Oblelor.Api;
using Oblelor.Database;
using Oblelor.Admin.Import.Generic;
using CsvHelper;
using System.Globalization;
using CsvHelper.Configuration;
using Pos.Shared;

namespace Oblelor.Admin.Import.LightSpeed
{
    public class ApiLightSpeedUploadProduct : ApiBaseFileUpload<Nothing, ImportSummary>
    {
        public const string Path = "admin/import/lightspeed/product/upload";

        private CsvReader _csv;

        public ApiLightSpeedUploadProduct() : base(Path)
        {
            
        }

        /// <summary>
        /// Reads the whole semicolon file into previews first, then compares them with live data
        /// and imports. Missing fields and bad data are tolerated rather than throwing.
        /// </summary>
        public override ImportSummary Process(Nothing request, Stream file, string filename, int length)
        {
            // Start with a first pass over the file, extracting important information for products
            var preview = new ImportPreview();

            var reader = new StreamReader(file, Encoding.UTF8);
            // Rewinds before reading, so a stream already read by upload handling is parsed from
            // the beginning.
            file.Seek(0L, SeekOrigin.Begin);
            var csvConfig = new CsvConfiguration(CultureInfo.CurrentCulture)
            {
                Delimiter = ";",
                HasHeaderRecord = true,
                MissingFieldFound = null,
                BadDataFound = null,
                IgnoreBlankLines = true,
                TrimOptions = TrimOptions.Trim
            };
            _csv = new CsvReader(reader, csvConfig);
            // The first record is taken as the header row that names the columns.
            _csv.Read();
            _csv.ReadHeader();
            while (_csv.Read())
            {
                preview.Products.Add(ImportLine());
            }

            new ImportPreviewManager(Db).CompareAgainstLiveData(preview);
            var importer = new Importer(Db);
            return importer.Import(preview);
        }

        /// <summary>
        /// Missing columns and blank values both come back as null, so callers test only for null.
        /// </summary>
        private string GetString(string header)
        {
            string value = null;
            if (_csv.TryGetField<string>(header, out var s))
            {
                value = s?.Trim();
            }

            if (value == "")
            {
                value = null;
            }
            return value;
        }

        private ImportProductPreview ImportLine()
        {
            var product = new ImportProductPreview();
            product.Matrix = GetString("Internal_ID");
            product.Ref = GetString("Internal_Variant_ID");

            // Strips the "!ID:" prefix, for example "!ID:123" becomes "123".
            if (product.Ref != null && product.Ref.StartsWith("!ID:"))
            {
                product.Ref = product.Ref.Substring(4);
            }
            var visible = GetString("Visible");
            // Any value other than Y, N or S keeps the default visibility and leaves
            // IsVisibleIfOutOfStock null.
            switch (visible)
            {
                case "Y":
                    product.IsVisible = true;
                    product.IsVisibleIfOutOfStock = true;
                    break;
                case "N":
                    product.IsVisible = false;
                    break;
                case "S": // hidden if out of stock
                    product.IsVisible = true;
                    product.IsVisibleIfOutOfStock = false;
                    break;
            }

            product.Brand = ImportBrandPreview.FromString(GetString("Brand"));
            product.Supplier = ImportSupplierPreview.FromString(GetString("Supplier"));
            product.Title = new StringMultiCulture();
            product.Title.Add(GetString("FC_Title_Long"), "fr");
            product.Title.Add(GetString("US_Title_Long"), "en");
            product.Description = new StringMultiCulture();
            product.Description.Add(GetString("FC_Description_Long"), "fr");
            product.Description.Add(GetString("US_Description_Long"), "en");
            product.Url = new StringMultiCulture();
            product.Url.Add(GetString("FC_URL"), "fr");
            product.Url.Add(GetString("US_URL"), "en");

            // English runs first; French then fills the same variants by position.
            ImportVariant(GetString("US_Variant"), "en", product);
            ImportVariant(GetString("FC_Variant"), "fr", product);

            product.Price = GetAmount("Price");
            product.Cost = GetAmount("Price_Cost");
            // A missing or non-"Y" value makes the product non-inventory.
            if (!GetBool("Stock_Track"))
            {
                product.Type = Pos.Shared.ProductType.NonInventoryProduct;
            }

            // Overrides the out-of-stock visibility chosen from the Visible column.
            if (GetBool("Stock_Disable_Sold_Out"))
            {
                product.IsVisibleIfOutOfStock = false;
            }

            product.Inventory = GetQuantity("Stock_Level").ToDecimal();
            product.CodeSupplier = GetString("Article_Code");

            ImportCategory(product);
            ImportCodeAndBarcode(product);

            // Meta fields
            product.MetaTitle = GetMultiCulture("Meta_Title");
            product.MetaDescription = GetMultiCulture("Meta_Description");
            product.MetaKeywords = GetMultiCulture("Meta_Keywords");
            
            ImportImages(product, GetString("Images"));
            return product;
        }

        private void ImportImages(ImportProductPreview product, string strPhotos)
        {
            if (string.IsNullOrWhiteSpace(strPhotos))
            {
                return;
            }

            var images = strPhotos.Split(',');
            foreach (var photo in images)
            {
                var imageUrl = photo.Trim();
                if (imageUrl.Length > 0)
                {
                    product.Images ??= new();
                    product.Images.Add(new ImportImage(imageUrl));
                }
            }
        }

        /// <summary>
        /// Up to three levels; each deeper column wraps the previous one as its parent, so the
        /// result is the deepest category, and a gap stops the chain.
        /// </summary>
        private void ImportCategory(ImportProductPreview product)
        {
            var category = GetMultiCulture("Category_1");
            if (category == null)
            {
                return;
            }

            product.Category = new ImportCategoryWithParent(category);

            category = GetMultiCulture("Category_2");
            if (category == null)
            {
                return;
            }

            product.Category = new ImportCategoryWithParent(category) {Parent = product.Category};
            category = GetMultiCulture("Category_3");
            if (category == null)
            {
                return;
            }
            product.Category = new ImportCategoryWithParent(category) {Parent = product.Category};
        }

        /// <summary>
        /// Returns null only when both language columns are blank.
        /// </summary>
        private StringMultiCulture GetMultiCulture(string columnName)
        {
            var fr = GetString("FC_" + columnName);
            var en = GetString("US_" + columnName);

            if (fr != null || en != null)
            {
                var multi = new StringMultiCulture();
                multi.Add(fr, "fr");
                multi.Add(en, "en");
                return multi;
            }

            return null;
        }

        /// <summary>
        /// When EAN equals SKU and is a valid barcode, it becomes the barcode and the code is
        /// cleared; if it is not valid, it stays only as the code. A different EAN becomes the code
        /// only when there is no SKU and the EAN is not a valid barcode; otherwise it is kept as
        /// the barcode even if invalid.
        /// </summary>
        private void ImportCodeAndBarcode(ImportProductPreview product)
        {
            var ean = GetString("EAN");
            product.Code = GetString("SKU");

            if (string.IsNullOrEmpty(ean))
            {
                return; // Nothing to do
            }

            if (ean == product.Code)
            {
                if (ImportProductPreview.IsValidBarcode(ean))
                {
                    product.Barcode = ean;
                    product.Code = null;
                }
            }
            else
            {
                if (product.Code == null && ImportProductPreview.IsValidBarcode(ean) == false)
                {
                    product.Code = ean;
                    return;
                }

                product.Barcode = ean;
            }
        }

        private bool GetBool(string columnName)
        {
            return GetString(columnName) == "Y";
        }

        decimal GetQuantity(string columnName)
        {
            return GetString(columnName).ToDecimal();
        }

        decimal GetAmount(string columnName)
        {
            return GetString(columnName).ToDecimal();
        }

        /// <summary>
        /// The variant at position n gets its attribute and value names in this culture from the
        /// n-th "Attr:Value" option. Options without exactly one colon still take up a slot.
        /// </summary>
        private static void ImportVariant(string strVariants, string culture, ImportProductPreview product)
        {
            if (string.IsNullOrWhiteSpace(strVariants) || strVariants == "Default")
            {
                return;
            }

            var variants = strVariants.Split(',');
            var nb = 0;
            foreach (var option in variants)
            {
                product.Variants ??= new();
                ImportProductVariant importProductVariant;
                if (product.Variants.Count <= nb)
                {
                    importProductVariant = new();
                    product.Variants.Add(importProductVariant);
                }
                else
                {
                    importProductVariant = product.Variants[nb];
                }

                var tokens = option.Trim('\"').Split(':');
                if (tokens.Length == 2)
                {
                    importProductVariant.AttribRef.Name.Add(tokens[0].Trim(), culture);
                    importProductVariant.ValueRef.Name.Add(tokens[1].Trim(), culture);
                }

                nb++;
            }
        }
    }
}
