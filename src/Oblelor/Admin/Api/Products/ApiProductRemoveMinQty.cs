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

    /// <summary>
    /// Sets every inventory minimum quantity to zero. Returns the number of products saved, not
    /// inventories. Products without inventories or already at zero are not saved.
    /// </summary>
    public override int Process(Nothing input)
    {
        int nbProductsChanged = 0;
        foreach (Product product in Product.FindAll())
        {
            bool changed = false;
            if (product.Inventories != null)
            {
                foreach (ProductInventory value in product.Inventories.Values)
                {
                    if (value.QtyMin != decimal.Zero)
                    {
                        value.QtyMin = decimal.Zero;
                        changed = true;
                    }
                }
            }
            if (changed)
            {
                product.Save(null);
                nbProductsChanged++;
            }
        }
        return nbProductsChanged;
    }
}
