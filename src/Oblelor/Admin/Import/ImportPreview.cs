/*
 * Gathers everything parsed from an import before it is applied: products, brands, suppliers,
 * category tree, variants and images, with the import options. Products, brands and suppliers
 * start as empty lists, while categories, variants and images stay null until filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblelor.Api;
using Oblelor.Security;
using Pos.Shared;

namespace Oblelor.Admin.Import;

public class ImportPreview
{
    public ImportingOptions Options = new ImportingOptions();
    public List<ImportProductPreview> Products = new();
    public List<ImportBrandPreview> Brands = new();
    public List<ImportSupplierPreview> Suppliers = new();
    public List<ImportCategoryWithChildren> Categories;
    public List<ImportVariant> Variants;
    public List<ImportImage> Images;

    public int NbProducts => Products.Count;

    /// <summary>
    /// Products without an existing Oblelor id are the ones that will be created.
    /// </summary>
    public int NbProductsToCreate => Products.Count(p => p.IdOblelor == 0);

    /// <summary>
    /// Throws OblelorException while Variants is null, and First throws InvalidOperationException
    /// when no variant carries the tag.
    /// </summary>
    public ImportVariant GetVariantByTag(Guid attribRefTag)
    {
        if (Variants == null)
            throw new OblelorException("ErrorVariantTagLookupMissing",
                "VariantLookupByTag has not been created. call CompareAgainstLiveData");
        return Variants.First(v => v.Ref.Tag == attribRefTag);
    }
}
