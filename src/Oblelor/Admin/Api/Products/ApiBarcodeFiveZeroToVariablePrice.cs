using System.Collections.Generic;
using Oblelor.Api;
using Pos;
using Pos.Shared;

namespace Oblelor.Admin.Api.Products;

public class ApiBarcodeFiveZeroToVariablePrice : AdminApiBaseJson<Nothing, List<ApiBarcodeFiveZeroToVariablePrice.IdProductTitle>>
{
    public class IdProductTitle
    {
        public int IdProduct;

        public string Title;

        public IdProductTitle(IProduct p)
        {
            IdProduct = p.Id;
            Title = p.Title;
        }
    }

    private const string PatternToReplace = "00000";

    public ApiBarcodeFiveZeroToVariablePrice()
        : base(Permission.Settings, "/admin/api/product/barcode/5zero-to-variable-price")
    {
    }

    public override List<IdProductTitle> Process(Nothing input)
    {
        List<IdProductTitle> result = ReplaceBarCode(Product.FindAll());
        LogFile.LogJson("ApiBarcodeFiveZeroToVariablePrice", new { replace = result }, bAppendTimestampToFilename: true, bAppendDot: true);
        return result;
    }

    /// <summary>
    /// Rewrites and saves each product whose Barcodes string ends in five zeros, then returns those
    /// products. The test is on the end of the whole string, so when a product has several
    /// comma-separated codes only the last one can match.
    /// </summary>
    public List<IdProductTitle> ReplaceBarCode(IEnumerable<Product> products)
    {
        List<IdProductTitle> list = new List<IdProductTitle>();
        foreach (Product product in products)
        {
            if (product.Barcodes != null && product.Barcodes.EndsWith("00000"))
            {
                ReplaceBarcodeWithPrefix(product);
                list.Add(new IdProductTitle(product));
                product.Save(null);
            }
        }
        return list;
    }

    /// <summary>
    /// Example: "123450000000" becomes "1234500" followed by the variable-price character.
    /// </summary>
    private static void ReplaceBarcodeWithPrefix(Product product)
    {
        product.Barcodes = product.Barcodes.Substring(0, product.Barcodes.Length - "00000".Length) + product.BarCodeVariablePriceSpecialCharacter;
    }
}
