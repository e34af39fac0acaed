using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblelor.Admin.Import.Generic
{
    /// <summary>
    /// Writes a prepared preview into the live database, creating or updating each kind of element.
    /// </summary>
    public class Importer
    {
        public readonly IDatabase Db;
        public Importer(IDatabase db)
        {
            Db = db;
        }

       
        private ImportPreview _preview;

        public ImportSummary Import(ImportPreview preview)
        {
            _preview = preview;
            // Initializers run in written order. Categories, brands, suppliers, variants and
            // images get live ids before products copy them. Inventory runs last, on the product
            // ids ImportProducts writes back.
            return new ImportSummary
            {
                Categories = ImportCategories(preview.Categories, Db.Categories.GetRoot()),
                Brands = ImportBrands(),
                Suppliers = ImportSuppliers(),
                Variants = ImportVariants(),
                Images = ImportImages(),
                Products = ImportProducts(),
                Inventory = ImportInventory()
            };
        }

        /// <summary>
        /// Each image is downloaded and uploaded on its own. A failure becomes a user message and
        /// the loop goes on; the image keeps a default id, so CopyImages does not attach it.
        /// </summary>
        private ElementSummary ImportImages()
        {
            if(_preview.Images == null)
            {
                return default;
            }

            var nbImagesImported = default(ElementSummary);
            foreach(var image in _preview.Images)
            {
                try
                {
                    var client = new System.Net.WebClient();
                    var imageInByte = client.DownloadData(image.SourceUrl);
                    var idImage = WebSite.ImageUpload.UploadImage(imageInByte, true, Pos.Shared.Images.Type.Product, null);
                    image.Ref.IdOblelor = idImage;
                    nbImagesImported.NbCreated++;
                }
                catch(Exception e)
                {
                    WebSite.UserMessage.AddMessage(WebSite.MsgCategory.Error, e.Message, "Erreur téléchargement image", image.SourceUrl);
                }
            }
            return nbImagesImported;
        }

        /// <summary>
        /// Depth first. An entry with id 0 is created under the live parent and gets its id before
        /// its children are visited, so they receive a parent id. An existing entry is only
        /// descended into.
        /// </summary>
        private ElementSummary ImportCategories(IEnumerable<ImportCategoryWithChildren> children, Pos.Shared.Category liveCatCorresponding)
        {
            var nbCountCreated = default(ElementSummary);

            if(children == null)
            {
                return default;
            }

            foreach(var cat in children)
            {
                var reference = cat.Ref;

                if(reference.IdOblelor == 0)
                {
                    var newCat = new Pos.Shared.Category();
                    newCat.Active = true;
                    newCat.IdParent = liveCatCorresponding.Id;
                    newCat.Type = Pos.Shared.CategoryType.Store;
                    newCat.TitleFr = reference.Name.Fr;
                    // The English title is set only for bilingual names.
                    if(reference.Name.IsBilingual)
                    {
                        newCat.TitleEn = reference.Name.En;
                    }

                    newCat.Save();
                    reference.IdOblelor = newCat.Id;
                    nbCountCreated.NbCreated++;
                    nbCountCreated += ImportCategories(cat.Children, newCat);
                }
                else
                {
                    var catNotNull = Db.Categories.GetNotNull(reference.IdOblelor);
                    nbCountCreated += ImportCategories(cat.Children, catNotNull);
                }
            }
            return nbCountCreated;
        }

        /// <summary>
        /// Brands are stored as categories of type Brand. Those already matched are left as they
        /// are.
        /// </summary>
        private ElementSummary ImportBrands()
        {
            var countCreatedBrands = default(ElementSummary);
            foreach(var brand in _preview.Brands)
            {
                if(brand.IdOblelor == 0)
                {
                    var newCat = new Pos.Shared.Category();
                    newCat.Type = Pos.Shared.CategoryType.Brand;
                    newCat.Active = true;
                    newCat.TitleFr = brand.Name;
                    newCat.Save();

                    brand.IdOblelor = newCat.Id;
                    countCreatedBrands.NbCreated++;
                }
            }
            return countCreatedBrands;
        }

        private ElementSummary ImportSuppliers()
        {
            var countCreatedSupplier = default(ElementSummary);
            foreach(var sup in _preview.Suppliers)
            {
                if(sup.IdOblelor == 0)
                {
                    var newCat = new Pos.Shared.Category();
                    newCat.Type = Pos.Shared.CategoryType.Supplier;
                    newCat.TitleFr = sup.Name;
                    newCat.Save();

                    sup.IdOblelor = newCat.Id;
                    countCreatedSupplier.NbCreated++;
                }
            }
            return countCreatedSupplier;
        }

        private ElementSummary ImportProducts()
        {
            var nbProductImported = default(ElementSummary);
            foreach(var previewProduct in _preview.Products)
            {
                ImportProduct(previewProduct, ref nbProductImported);
            }
            return nbProductImported;
        }

        /// <summary>
        /// Existing products come from the product cache. The serialized form is compared before
        /// and after copying. A product is saved only when new, changed, or when either
        /// serialization is null. Unchanged products count as neither created nor updated.
        /// </summary>
        private void ImportProduct(ImportProductPreview previewProduct, ref ElementSummary summary)
        {
            Pos.Shared.Product product;
            var isNew = false;
            if(previewProduct.IdOblelor == 0)
            {
                product = new Pos.Shared.Product();
                isNew = true;
            }
            else
            {
                product = Pos.Shared.Product.Cache(previewProduct.IdOblelor);
            }

            var before = product.Serialized();
            CopyProperties(previewProduct, product);
            var after = product.Serialized();
            var hasChange = isNew || before == null || after == null || !before.SequenceEqual(after);
            if(hasChange)
            {
                product.Save();
                if(isNew)
                {
                    // The new id is written back so ImportInventory can find the product.
                    previewProduct.IdOblelor = product.Id;
                    summary.NbCreated++;
                }
                else
                {
                    summary.NbUpdated++;
                }
            }
        }

        private void CopyProperties(ImportProductPreview previewProduct, Pos.Shared.Product product)
        {
            CopyBaseProperties(previewProduct, product);
            CopyCategory(previewProduct, product);
            CopyBrand(previewProduct, product);
            CopyVariants(previewProduct, product);
            CopyImages(previewProduct, product);
        }

        private void CopyImages(ImportProductPreview previewProduct, Pos.Shared.Product product)
        {
            if(previewProduct.Images != null)
            {
                foreach(var image in previewProduct.Images)
                {
                    if(image.Ref.IdOblelor != default)
                    {
                        product.AddPicture(image.Ref.IdOblelor);
                    }

                }
            }
        }

        /// <summary>
        /// Resolves through the shared preview variant, whose ids ImportVariants has set. First
        /// throws if the value tag is not among its values. The value id is narrowed to ushort.
        /// </summary>
        private void CopyVariants(ImportProductPreview previewProduct, Pos.Shared.Product product)
        {
            if(previewProduct.Variants != null)
            {
                foreach(var productVariant in previewProduct.Variants)
                {
                    var previewVariant = _preview.GetVariantByTag(productVariant.AttribRef.Tag);
                    var previewValue = previewVariant.Values.First(v => v.Tag == productVariant.ValueRef.Tag);
                    product.AttributAdd(previewVariant.Ref.IdOblelor, (ushort)previewValue.IdOblelor);
                }
            }
        }

        private void CopyBrand(ImportProductPreview previewProduct, Pos.Shared.Product product)
        {
            if(previewProduct.Brand != null)
            {
                product.IdCategoryBrand = previewProduct.Brand.IdOblelor;
            }
        }

        /// <summary>
        /// Every category that went through the preview gets a tag, so an empty tag means its live
        /// id was never resolved.
        /// </summary>
        private void CopyCategory(ImportProductPreview previewProduct, Pos.Shared.Product product)
        {
            if(previewProduct.Category != null)
            {
                if(previewProduct.Category.Ref.Tag == Guid.Empty)
                {
                    throw new OblelorException(Importer.ErrorProductCategoryMissingTag, "The product {productName} assigned to category {category} doesn't have a tag", product, previewProduct.Category);
                }
                var idCategory = previewProduct.Category.Ref.IdOblelor;
                // The imported category also becomes the product's default category.
                product.IdCategories.Add(idCategory);
                product.IdCategoryDefault = idCategory;
            }
        }

        public const string ErrorProductCategoryMissingTag = nameof(ErrorProductCategoryMissingTag);

        /// <summary>
        /// Null fields and a price or cost of 0 leave the live value untouched. A price of 0
        /// therefore cannot be imported.
        /// </summary>
        private void CopyBaseProperties(ImportProductPreview previewProduct, Pos.Shared.Product product)
        {
            if(previewProduct.Ref != null)
            {
                product.CodeRef = previewProduct.Ref;
            }

            if(previewProduct.Title != null)
            {
                product.TitleFr = previewProduct.Title.Fr;
                product.TitleEn = previewProduct.Title.En;
            }

            if(previewProduct.Description != null)
            {
                product.DescriptionFr = previewProduct.Description.Fr;
                product.DescriptionEn = previewProduct.Description.En;
            }

            if(previewProduct.Url != null)
            {
                product.SeoUrl = previewProduct.Url;
            }

            // Visibility can only deactivate a product here; it is never reactivated.
            if(!previewProduct.IsVisible)
            {
                product.Status = Pos.Shared.ProductStatus.Inactive;
            }

            if(previewProduct.IsVisibleIfOutOfStock != null)
            {
                // The flag is inverted: visible when out of stock means not hidden.
                product.HideIfOutOfStock = !previewProduct.IsVisibleIfOutOfStock.Value;
            }

            if(previewProduct.Barcode != null)
            {
                product.Barcodes = previewProduct.Barcode;
            }

            if(previewProduct.Code != null)
            {
                product.Code = previewProduct.Code;
            }

            if(previewProduct.CodeSupplier != null)
            {
                product.CodeSupplier = previewProduct.CodeSupplier;
            }

            if(previewProduct.Price != 0)
            {
                product.Price = previewProduct.Price;
            }

            if(previewProduct.Cost != 0)
            {
                product.CostMaterial = previewProduct.Cost;
            }
        }

        /// <summary>
        /// New variants are created with all their values. For an existing attribute, each value is
        /// matched by name or added, and the attribute is saved after each value. Every existing
        /// attribute counts as updated, even when nothing was added.
        /// </summary>
        private ElementSummary ImportVariants()
        {
            var countCreatedOrUpdated = default(ElementSummary);
            if(_preview.Variants == null)
            {
                return countCreatedOrUpdated;
            }
            foreach(var variant in _preview.Variants)
            {
                if(variant.Ref.IdOblelor == 0)
                {
                    CreateVariantInLiveDb(variant);
                    countCreatedOrUpdated.NbCreated++;
                    continue;
                }

                var attrib = Db.Attributs.GetNotNull(variant.Ref.IdOblelor);
                foreach(var value in variant.Values)
                {
                    var existingValue = attrib.Values?.FirstOrDefault(v => v.Titles.IsMatching(value.Name));
                    if(existingValue == null)
                    {
                        existingValue = attrib.AddValue(value.Name);
                    }

                    attrib.Save();
                    value.IdOblelor = existingValue.Id;
                }
                countCreatedOrUpdated.NbUpdated++;
            }
            return countCreatedOrUpdated;
        }

        private void CreateVariantInLiveDb(ImportVariant variant)
        {
            var attr = new Attribut();
            attr.IsMatrix = true;
            attr.Names = variant.Ref.Name;

            foreach(var value in variant.Values)
            {
                // Value ids come from AddValue, before the attribute itself is saved.
                value.IdOblelor = attr.AddValue(value.Name).Id;
            }

            attr.Save();

            variant.Ref.IdOblelor = attr.Id;
        }

        /// <summary>
        /// Only products with a positive inventory are considered. The difference from current
        /// stock goes into one ReStock transaction, saved at the end. For example, a target of 10
        /// with 4 in stock gives 6.
        /// </summary>
        private ElementSummary ImportInventory()
        {
            var nbProduct = default(ElementSummary);
            var transaction = new Pos.Shared.Transaction();
            transaction.Type = Pos.Shared.TransactionType.ReStock;
            transaction.Notes = "Importation";
            foreach(var product in _preview.Products)
            {
                if(product.Inventory <= 0)
                {
                    continue;
                }

                // Uses the id ImportProducts wrote back, so this must run after it.
                var productOblelor = Pos.Shared.Product.Cache(product.IdOblelor);
                var qty = product.Inventory - productOblelor.InStock;
                if(qty == 0)// No change
                {
                    continue;
                }

                transaction.AddLine(productOblelor, -qty);
                // The difference equals the target only when stock was 0, and that case counts as
                // created.
                if(qty == product.Inventory)
                {
                    nbProduct.NbCreated++;
                }
                else
                {
                    nbProduct.NbUpdated++;
                }
            }

            if(transaction.Lines != null)
            {
                transaction.Save();
            }

            return nbProduct;
        }
        public const string ErrorCategoryTagLookupMissing = nameof(ErrorCategoryTagLookupMissing);
        public const string ErrorVariantTagLookupMissing = nameof(ErrorVariantTagLookupMissing);
    }
}
