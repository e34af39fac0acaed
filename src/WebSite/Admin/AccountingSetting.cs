using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Oblelor;
using Oblelor.Api;
using Newtonsoft.Json;
using Pos.Shared;

namespace WebSite.Admin
{
    [DataContract]
    public class AccountingSetting
    {
        /// <summary>
        /// Links a payment method to a ledger account; SeparateEntry and Group are settings stored
        /// with it.
        /// </summary>
        public class PaimentMapping
        {
            public PaymentMethod Method { get; set; }
            public bool SeparateEntry { get; set; }
            public int Group { get; set; }
            public string Account { get; set; }
        }

        public class AccountIdCategory
        { 
            public string Account;
            public int IdCategory;
            public string Title;
        }

        [DataContract]
        public class AccountByTaxeCode
        { 
            [DataMember]
            public string Account;

            [DataMember]
            public char TaxCode;

            [DataMember]
            public TaxScope Scope;

            [DataMember]
            public string Title;

            public AccountByTaxeCode()
            {
                // For json sereialization
            }
            /// <summary>
            /// Title shows the tax code, tax name and scope, e.g. "[T] TPS Fédérale".
            /// </summary>
            public AccountByTaxeCode(Tax tax, TaxScope scope)
            {
                TaxCode = tax.TaxCode;
                Scope = scope;
                Title = string.Format("[{0}] {1} {2}", tax.TaxCode, tax.TaxName, scope == TaxScope.Federal ? "Fédérale" : "Provinciale" );
            }
        }

        public enum TaxScope { Federal = 1, Provincial }

        /// <summary>
        /// With EmitDefaultValue false, null or default values are left out of the serialized
        /// settings.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public AccountingPlatform Platform { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public bool SalesByDepartement { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public bool TaxesByProvinces { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string AccountSales { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string AccountSalesOnline { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string AccountTPS { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string AccountTVQ { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string AccountPreparationFee { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string AccountShipping { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string AccountGiftCard { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string AccountGiftCardAjustement { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string AccountSecurityDeposit { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public List<AccountIdCategory> AccountByCategories = new List<AccountIdCategory>();

        [DataMember(EmitDefaultValue = false)]
        public List<AccountByTaxeCode> AccountByTaxCode = new List<AccountByTaxeCode>();

         [DataMember(EmitDefaultValue = false)]
        public List<PaimentMapping> Paiements { get; set; }


        /// <summary>
        /// Builds a new instance on each read from the stored JSON, so changes are lost unless it
        /// is saved again.
        /// </summary>
        public static AccountingSetting Current
        {
            get
            {
                var json = Settings.Current.Get("_AccountingSetting", null);
                AccountingSetting setting;
                if (!string.IsNullOrWhiteSpace(json))
                {
                    setting = JsonConvert.DeserializeObject<AccountingSetting>(json);
                }
                else
                {
                    setting = new AccountingSetting();
                }

                // Paiements is never null after this, even when the stored JSON has no list.
                if (setting.Paiements == null)
                    setting.Paiements = new List<PaimentMapping>();

                // The gift card account is always taken from the GiftCard payment mapping,
                // overriding any stored value; it is null if there is no mapping.
                setting.AccountGiftCard = setting.Paiements.FirstOrDefault(p => p.Method == PaymentMethod.GiftCard)?.Account;

                return setting;
            }
        }
    }
}
