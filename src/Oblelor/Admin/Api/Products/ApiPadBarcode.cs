using System.Collections.Generic;
using System.Text.RegularExpressions;
using Oblelor.Api;
using Pos;
using Pos.Shared;

namespace Oblelor.Admin.Api.Products;

public class ApiPadBarcodeTo12 : ApiPadBarcode
{
    public ApiPadBarcodeTo12()
        : base("api/pad/barcode12", 12)
    {
    }
}
public class ApiPadBarcodeTo11 : ApiPadBarcode
{
    public ApiPadBarcodeTo11()
        : base("api/pad/barcode11", 11)
    {
    }
}
public abstract class ApiPadBarcode : AdminApiBaseJson<Nothing, List<string>>
{
    private readonly int _length;

    protected ApiPadBarcode(string path, int length)
        : base(Permission.Settings, path)
    {
        _length = length;
    }

    public override List<string> Process(Nothing input)
    {
        List<string> paddedBarcodes = new List<string>();
        foreach (Product product in Product.FindAll())
        {
            string paddedBarcode = PadBarcodeTo(product, _length);
            if (paddedBarcode != null)
            {
                paddedBarcodes.Add(paddedBarcode);
            }
        }
        LogFile.LogJson("scripts/ApiPadBarcode", new { fixedCodeBar = paddedBarcodes }, bAppendTimestampToFilename: true, bAppendDot: true);
        return paddedBarcodes;
    }

    /// <summary>
    /// Cleans one product. It drops duplicate barcodes, moves a 10 to 14 digit Code into the
    /// barcodes, and adds a zero-padded copy when the whole Barcodes string is one character short
    /// of length. It saves only if something changed and returns the padded code or null.
    /// </summary>
    public static string PadBarcodeTo(Product product, int length)
    {
        bool changed = false;
        string paddedBarcode = null;
        // Cleared first so BarcodesParsed reflects the current Barcodes string.
        product.ResetCaching();
        List<string> uniqueBarcodes = new List<string>();
        foreach (string barcode in product.BarcodesParsed.ToArray())
        {
            if (!uniqueBarcodes.Contains(barcode))
            {
                uniqueBarcodes.Add(barcode);
            }
        }
        // First-occurrence order is kept. Barcodes is rewritten only when duplicates were found.
        if (uniqueBarcodes.Count != product.BarcodesParsed.Count)
        {
            product.Barcodes = string.Join(",", uniqueBarcodes);
            changed = true;
        }
        if (!string.IsNullOrWhiteSpace(product.Code) && Regex.IsMatch(product.Code, "^[0-9]{10,14}$"))
        {
            product.BarcodeAdd(product.Code);
            product.Code = null;
            changed = true;
        }
        // The original code stays and the padded one is added. Example for 12: "12345678901" adds
        // "012345678901".
        if (product.Barcodes?.Length == length - 1)
        {
            paddedBarcode = "0" + product.Barcodes;
            product.BarcodeAdd(paddedBarcode);
            changed = true;
        }
        if (changed)
        {
            product.Save(null);
        }
        return paddedBarcode;
    }
}
