using Oblelor.Api;
using System;
using System.Collections.Generic;
using Pos.Shared;
using WebSite.Models;

namespace WebSite.Api {
    public class ApiCompanyPublicInfo : ApiObject<Nothing, ApiCompanyPublicInfo.CompanyPublicInfo> {
        public ApiCompanyPublicInfo() : base("api/company/public-info") { }

        /// <summary>
        /// Builds the public company card from the current settings, the default store and every
        /// active online store that has opening hours.
        /// </summary>
        public override CompanyPublicInfo Process(Nothing input) {
            var result = new CompanyPublicInfo();
            var settings = Pos.Shared.Settings.Current;
            result.Name = settings.Name;
            // Email stays null unless the settings mark it visible, so a hidden address is never
            // sent.
            if(settings.IsEmailVisible) {
                result.Email = settings.Email;
            }
            result.Phone = settings.Phone;
            result.Html = Translation.GetText("TmpDescription");

            var store = Db.Stores.Get(settings.IdStoreDefault);
            // A missing default store fails the whole request rather than returning info without a
            // logo.
            if(store == null) {
                throw new Exception("Default store #" + settings.IdStoreDefault + " not found");
            }

            result.UrlLogo = store.UrlLogo;

            result.Address = settings.Address;
            result.UrlAddress = settings.AddressLink;
            result.OpenHours = new List<OpenHourStore>();

            foreach(var s in DatabaseInterface.ActiveStoresOnline) {
                // Stores with null OpeningHours are left out, so an empty list means no store has
                // hours set.
                if(s.OpeningHours != null) {
                    result.OpenHours.Add(new OpenHourStore(s));
                }
            }

            return result;
        }

        public class CompanyPublicInfo {
            public string Name;
            public string Html;
            public string UrlLogo;
            public string Email;
            public string Phone;
            public string Address;
            public string UrlAddress;
            public List<OpenHourStore> OpenHours;
        }
    }
}
