using Oblelor.Api;
using Pos.Shared;

namespace Oblelor.Admin.Api.Products;

public class ApiProductRemoveMinQty : AdminApiBaseJson<Nothing, int>
{
    public const string Path = "/admin/api/product/remove-qty-min";

    public ApiProductRemoveMinQty()
        : base(Permission.ProductEdit, Path)
    {
    }

    public override int Process(Nothing input)
    {
        int num = 0;
        foreach (Product item in Product.FindAll())
        {
            bool flag = false;
            if (item.Inventories != null)
            {
                foreach (ProductInventory value in item.Inventories.Values)
                {
                    if (value.QtyMin != decimal.Zero)
                    {
                        value.QtyMin = decimal.Zero;
                        flag = true;
                    }
                }
            }
            if (flag)
            {
                item.Save(null);
                num++;
            }
        }
        return num;
    }
}
