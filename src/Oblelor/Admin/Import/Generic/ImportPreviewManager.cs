using System;
using System.Collections.Generic;
using System.Linq;
using Pos.Shared;

namespace Oblelor.Admin.Import.Generic
{
    /// <summary>
    /// Matches an import preview against live data. It sets existing ids, makes duplicates share
    /// one reference, and tags entries to be created. Lookups live on the instance, so use one per
    /// preview.
    /// </summary>
    public class ImportPreviewManager
    {
        private readonly IDatabase _database;
        private readonly ProductLookup _productLookup;
        private readonly BrandLookup _brandLookup;
        /// <summary>
        /// All three lookups ignore case, so names or URLs differing only in case share one entry.
        /// </summary>
        private readonly Dictionary<string, ImportBrandPreview> _brandsToImport = new Dictionary<string, ImportBrandPreview>(StringComparer.CurrentCultureIgnoreCase);
        private readonly Dictionary<Bilingual, ImportVariant> _variantLookupByName = new Dictionary<Bilingual, ImportVariant>(new BilingualComparerIgnoreCase());
        private readonly Dictionary<string, ImportImage> _imagesLookupByUrl = new Dictionary<string, ImportImage>(StringComparer.CurrentCultureIgnoreCase);


        public ImportPreviewManager(IDatabase database)
        {
            _database = database;
            _productLookup = new ProductLookup(new DatabaseProduct(_database.Products, _database.Settings));
            _brandLookup = new BrandLookup(_database.Categories);
        }

        private ImportPreview _preview;

        public void CompareAgainstLiveData(ImportPreview preview)
        {
            _preview = preview;
            // Categories are rebuilt on each call. The brand, variant and image lookups are not,
            // so a reused instance carries them over.
            _preview.Categories = new List<ImportCategoryWithChildren>();
            foreach(var product in preview.Products)
            {
                CheckProductId(product);
                CheckCategories(product);
                CheckVariant(product);
                CheckBrand(product);
                CheckImages(product);
            }

            preview.Brands = _brandsToImport.Values.ToList();
            preview.Variants = _variantLookupByName.Values.ToList();
        }

        /// <summary>
        /// Each distinct attribute name resolves once to one ImportVariant, and every product
        /// variant is pointed at its shared Ref. A tag is set only when empty, so the first product
        /// assigns it and later ones reuse it.
        /// </summary>
        private void CheckVariant(ImportProductPreview product)
        {
            if(product.Variants != null)
            {
                foreach(var variant in product.Variants)
                {
                    var variantToMatch = variant.AttribRef.Name;
                    ImportVariant importVariant;
                    if(!_variantLookupByName.TryGetValue(variantToMatch, out importVariant))
                    {
                         importVariant = GetImportVariantByName(variantToMatch);
                        _variantLookupByName[variantToMatch] = importVariant;
                    }


                    variant.AttribRef = importVariant.Ref;
                    if(variant.AttribRef.Tag == Guid.Empty)
                    {
                        variant.AttribRef.Tag = Guid.NewGuid();
                    }

                    // Values go through the same sharing: equal values across products get one
                    // reference and one tag.
                    variant.ValueRef = importVariant.GetValueOrCreate(variant.ValueRef);
                    if(variant.ValueRef.Tag == Guid.Empty)
                    {
                        variant.ValueRef.Tag = Guid.NewGuid();
                    }
                }
            }
        }

        private ImportVariant GetImportVariantByName(StringMultiCulture attributName)
        {
            var importVariant = new ImportVariant(attributName);
            // Reads every attribute for each new name. Names compare in both languages, ignoring
            // case; the first match wins.
            var existingAttrib = _database.Attributs.Find().ToLookup(a => a.Names, a => a, new BilingualComparerIgnoreCase())[attributName].FirstOrDefault();
            if(existingAttrib != null)
            {
                importVariant.Ref.IdOblelor = existingAttrib.Id;
            }
           
            return importVariant;
        }

        /// <summary>
        /// Only products without an id are matched. Any option other than ByCode or ByReference
        /// matches by barcode. With no match the id stays 0, and the product is created on import.
        /// </summary>
        private void CheckProductId(ImportProductPreview product)
        {
            if(product.IdOblelor == 0)
            {
                Pos.Shared.Product matching;
                switch(_preview.Options.Products.Matching)
                {
                    case MatchingOption.ByCode:
                        matching = _productLookup.GetByCode(product.Code);
                        break;
                    case MatchingOption.ByReference:
                        matching = _productLookup.GetByRef(product.Ref);
                        break;
                    default:
                        matching = _productLookup.GetByBarcode(product.Barcode);
                        break;
                }

                if(matching != null)
                {
                    product.IdOblelor = matching.Id;
                }
            }
        }

        private void CheckCategories(ImportProductPreview product)
        {
            var category = product.Category;

            if(category == null)
            {
                return;
            }


            // Builds the path from the root down, by walking Parent links and reversing. A leaf C
            // under B under A gives A, B, C.
            var catHierarchy = new List<ImportCategoryWithParent>();
            catHierarchy.Add(category);
            var currentCat = category.Parent;
            while(currentCat != null)
            {
                catHierarchy.Add(currentCat);
                currentCat = currentCat.Parent;
            }
            catHierarchy.Reverse();
            var liveCat = _database.Categories.GetRoot();
            var categoryCollection = _preview.Categories;

            foreach(var catToImport in catHierarchy)
            {
                // Each level is matched inside the preview children of the previous level and
                // against the live category found there. A null live category makes every lower
                // level report id 0.
                categoryCollection = FindMatchingCategoryInTheTree(categoryCollection, catToImport, liveCat);
                liveCat = _database.Categories.Get(catToImport.Ref.IdOblelor);
            }
        }

        private List<ImportCategoryWithChildren> FindMatchingCategoryInTheTree(List<ImportCategoryWithChildren> categoriesTree, ImportCategoryWithParent categoryImport, Pos.Shared.Category oblelorCategory)
        {
            // A match hands over its Ref, so all products in the same category share one reference
            // and tag.
            var matchingCategory = categoriesTree.FirstOrDefault(x => x.Ref.Name.IsMatching(categoryImport.Ref.Name));
            if(matchingCategory != null)
            {
                categoryImport.Ref = matchingCategory.Ref;
                return matchingCategory.Children;
            }

            // A new entry gets a fresh tag and the id of a same-titled live child. The id is 0
            // when none exists, so the category is created on import.
            categoryImport.Ref.Tag = Guid.NewGuid();

            var newChild = new ImportCategoryWithChildren(categoryImport.Ref);
            categoriesTree.Add(newChild);
            categoryImport.Ref.IdOblelor = FindMatchingCategoryWithLiveDatabase(oblelorCategory, categoryImport);
            return newChild.Children;
        }

        private int FindMatchingCategoryWithLiveDatabase(Pos.Shared.Category oblelorCategory, ImportCategoryWithParent c)
        {
            if(oblelorCategory == null)
            {
                return 0; // Not found
            }
            var catMatching = oblelorCategory.GetChildren(false).FirstOrDefault(x => x.IsTitleEqual(c.Ref.Name));
            return catMatching?.Id ?? 0;
        }

        private void CheckBrand(ImportProductPreview product)
        {
            if(product.Brand != null)
            {
                product.Brand = GetBrandReference(product.Brand);
            }
        }

        /// <summary>
        /// The first brand seen under a name becomes the shared one. Later duplicates are replaced
        /// by it, so the live lookup runs once per name.
        /// </summary>
        private ImportBrandPreview GetBrandReference(ImportBrandPreview brand)
        {
            // PERF CACHE
            if(_brandsToImport.TryGetValue(brand.Name, out var fromCache))
            {
                return fromCache;
            }

            var matching = _brandLookup.GetByName(brand.Name);
            if(matching != null)
            {
                brand.IdOblelor = matching.Id;
            }

            _brandsToImport[brand.Name] = brand;
            return brand;
        }

        /// <summary>
        /// Images with the same source URL share the first one's Ref, so one download serves them
        /// all. The preview list is rebuilt after each product and ends with every image seen.
        /// </summary>
        private void CheckImages(ImportProductPreview product)
        {
            if(product.Images == null)
            {
                return;
            }

            foreach(var image in product.Images)
            {
                if(_imagesLookupByUrl.TryGetValue(image.SourceUrl, out var fromCache))
                {
                    image.Ref = fromCache.Ref;
                }
                else
                {
                    image.Ref.Tag = Guid.NewGuid();
                    _imagesLookupByUrl[image.SourceUrl] = image;
                }

            }

            _preview.Images = _imagesLookupByUrl.Values.ToList();
        }
    }
}
