/*
 * Describes brands and suppliers named in an import, plus the container for product import
 * options.
 */
namespace Oblelor.Admin.Import;

/// <summary>
/// Brand named in an import; IdOblelor stays 0 until it is matched.
/// </summary>
public class ImportBrandPreview
{
    public ImportBrandPreview(string name)
    {
        Name = name;
    }

    public string Name { get; set; }
    public int IdOblelor { get; set; }

    /// <summary>
    /// Null, empty or whitespace text yields null, so a blank column means no brand; non-blank text
    /// is kept untrimmed.
    /// </summary>
    public static ImportBrandPreview FromString(string strBrand)
    {
        if (string.IsNullOrWhiteSpace(strBrand))
        {
            return null;
        }
        return new ImportBrandPreview(strBrand);
    }
}

/// <summary>
/// Suppliers reuse the brand's name and matched id shape unchanged.
/// </summary>
public class ImportSupplierPreview : ImportBrandPreview
{
    public ImportSupplierPreview(string name) : base(name)
    {
    }

    public static ImportSupplierPreview FromString(string strSupplier)
    {
        if (string.IsNullOrWhiteSpace(strSupplier))
        {
            return null;
        }
        return new ImportSupplierPreview(strSupplier);
    }
}

public class ImportingOptions
{
    public ImportOptionsProduct Products = new();
}
