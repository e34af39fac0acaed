using System.Linq;
using System.Web;
using Oblelor.Api;
using Pos.Shared;

namespace WebSite.Admin.Api
{
    public class AdminApiDeleteProductNoInventory: ApiBaseJson
    {
        public override string HandlerPath => "admin/api/delete-product-no-inventory";

        public AdminApiDeleteProductNoInventory() : base(true)
        {
        }

        /// <summary>
        /// Deletes every product whose inventory is empty in all stores: all quantities are zero
        /// and there is no reorder request. Null Inventories counts as empty.
        /// </summary>
        public override object _ProcessRequest(HttpContext context)
        {
            var nbDeleted = 0;
            var nbProductWithInventory = 0;

            var products = Pos.Shared.Product.FindAll(false);
            foreach (var product in products)
            {
                // Notes, gift cards and security deposits are always kept, whatever their
                // inventory.
                if (product.Code == "Note" || product.IsGiftCard || product.Code == "DepotSecurite")
                    continue;

                if (product.Inventories == null
                    || product.Inventories.Values.All(i => 
                             i.Qty == 0 
                            && i.QtyInProcess == 0 
                            && i.QtyInTransfer == 0 
                            && i.QtyReserved == 0
                            && i.QtyOrdered == 0
                            && i.ReOrderRequest == null))
                {
                    product.Delete();
                    nbDeleted++;
                }
                else
                    nbProductWithInventory++;
            }

            return $"Produits effacé: {nbDeleted}";
        }
    }
}
