/*
 * Saves a store sent as JSON in a POST body, after checking that the session may edit stores. The
 * body is deserialized into a Store and saved. The default-store setting is updated when needed.
 * Footer, tax or logo fields can then be copied onto every other store, and each of those stores
 * is saved as well.
 */
using Oblelor;
using Oblelor.Api;
using GlobalDb = Oblelor.GlobalDb;
using Pos.Shared;
using System;
using System.IO;
using System.Linq;
using System.Web;
using Newtonsoft.Json;

namespace WebSite.Admin.Api
{
    public class AdminApiStore : ApiBaseJson
    {
        public override string HandlerPath => "admin/api/store/save";

        public override object _ProcessRequest(HttpContext context)
        {
            // A missing permission returns an error object as the response instead of throwing,
            // and the body is never read.
            if (!SessionVariable.HasPermission(Permission.Edit_Store))
            {
                return new GenericError("Permission AdminApiStore");
            }

            if (context.Request.HttpMethod == "POST")
            {
                // Get JSON data from Body
                string json;
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    json = reader.ReadToEnd();
                }

                Store storeRequest = JsonConvert.DeserializeObject<Store>(json);
                var o = storeRequest.OpeningHours;

                DatabaseStoreExt.Save(storeRequest);

                // The setting is written only when this store is flagged default and differs from
                // the current default. For example, if store 3 is flagged while the setting holds
                // 2, the setting becomes "3". Unflagging a store leaves the setting unchanged.
                if (storeRequest.IsDefault && Settings.IdStoreDefault!= storeRequest.Id)
                {
                    // Update Settings.
                    Settings.Update("DefaultStore", storeRequest.Id.ToString());
                }

                if (storeRequest.CopyAllStoreFooter || storeRequest.CopyAllStoreTaxes || storeRequest.CopyAllStoreLogo)
                {
                    // Get All except myself
                    var stores = Db.Stores.Find().Where(s => s.Id != storeRequest.Id);
                    foreach(Store otherStore in stores)
                    {
                        if (storeRequest.CopyAllStoreFooter)
                        {
                            otherStore.PrintBottomOnline = storeRequest.PrintBottomOnline;
                            otherStore.PrintBottomInStore = storeRequest.PrintBottomInStore;
                            otherStore.PrintReservationBottom = storeRequest.PrintReservationBottom;
                            otherStore.QRCodeMsg = storeRequest.QRCodeMsg;
                            otherStore.QRCodeUrl = storeRequest.QRCodeUrl;
                        }
                        if (storeRequest.CopyAllStoreTaxes)
                        {
                            otherStore.Tax1 = storeRequest.Tax1;
                            otherStore.Tax2 = storeRequest.Tax2;
                        }
                        if (storeRequest.CopyAllStoreLogo)
                        {
                            otherStore.IdImage = storeRequest.IdImage;
                            otherStore.LogoWidth = storeRequest.LogoWidth;
                        }
                        DatabaseStoreExt.Save(otherStore);
                    }
                }

                // The response is the same object that was saved.
                return storeRequest;
            }
            else throw new Exception("Only POST request");
        }

    }
}
