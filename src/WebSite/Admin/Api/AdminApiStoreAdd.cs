using Oblelor;
using Oblelor.Api;
using GlobalDb = Oblelor.GlobalDb;
using Pos.Shared;
using System.Web;

namespace WebSite.Admin.Api
{
    public class AdminApiStoreAdd : ApiBaseJson
    {
        public override string HandlerPath => "admin/api/store/add";

        public override object _ProcessRequest(HttpContext context)
        {
            // Without Edit_Store, a GenericError is returned instead of throwing.
            if (!SessionVariable.HasPermission(Permission.Edit_Store))
            {
                return new GenericError("Permission AdminApiStoreAdd");
            }

            Store store = new Store()
            {
                Name = "Magasin #" + (Db.Stores.ActiveStores.Count + 1)
            };
            // A new store starts enabled, visible online, and with inventory for both shipping and
            // pickup.
            store.InventoryForShipping = store.InventoryForPickup = store.Enable = store.VisibleOnline = true;
            DatabaseStoreExt.Save(store);

            return store;
        }
    }
}
