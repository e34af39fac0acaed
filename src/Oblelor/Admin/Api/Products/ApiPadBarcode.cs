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
        List<string> list = new List<string>();
        foreach (Product item in Product.FindAll())
        {
            string text = PadBarcodeTo(item, _length);
            if (text != null)
            {
                list.Add(text);
            }
        }
        LogFile.LogJson("scripts/ApiPadBarcode", new { fixedCodeBar = list }, bAppendTimestampToFilename: true, bAppendDot: true);
        return list;
    }

    public static string PadBarcodeTo(Product product, int length)
    {
        bool flag = false;
        string text = null;
        product.ResetCaching();
        List<string> list = new List<string>();
        foreach (string item in product.BarcodesParsed.ToArray())
        {
            if (!list.Contains(item))
            {
                list.Add(item);
            }
        }
        if (list.Count != product.BarcodesParsed.Count)
        {
            product.Barcodes = string.Join(",", list);
            flag = true;
        }
        if (!string.IsNullOrWhiteSpace(product.Code) && Regex.IsMatch(product.Code, "^[0-9]{10,14}$"))
        {
            product.BarcodeAdd(product.Code);
            product.Code = null;
            flag = true;
        }
        int? length2 = product.Barcodes?.Length;
        int num2 = length;
        if (length2 == num2 - 1)
        {
            text = "0" + product.Barcodes;
            product.BarcodeAdd(text);
            flag = true;
        }
        if (flag)
        {
            product.Save(null);
        }
        return text;
    }
}
