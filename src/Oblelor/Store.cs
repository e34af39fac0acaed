using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using Newtonsoft.Json;
using Oblelor.Models;
using Pos.Shared;
using ProtoBuf;

namespace Oblelor
{
    /// <summary>
    /// A store of the company: what it offers online (pickup, shipping, local delivery), its
    /// receipts (logo, header, footers, tax numbers) and its opening hours. Kept as a protobuf blob
    /// in the store table; the admin edits it as JSON.
    /// </summary>
    [ProtoContract]
    public class Store : IStandardObject
    {
        [ProtoMember(1)] public int Id { get; set; }

        public ObjectType ObjType => ObjectType.Store;

        [ProtoMember(2)] public string Name { get; set; }
        [ProtoMember(3)] public bool Enable { get; set; }
        [ProtoMember(4)] public bool VisibleOnline { get; set; }

        /// <summary>
        /// The store's inventory serves the orders shipped by mail.
        /// </summary>
        [ProtoMember(5)] public bool InventoryForShipping { get; set; }

        /// <summary>
        /// Orders can be picked up at the store.
        /// </summary>
        [ProtoMember(6)] public bool InventoryForPickup { get; set; }

        [ProtoMember(7)] public bool ShipByMail { get; set; }

        /// <summary>
        /// The store delivers locally (its own delivery or drop locations).
        /// </summary>
        [ProtoMember(8)] public bool ShipLocal { get; set; }

        /// <summary>
        /// Stores this one can transfer products to; null means every other store.
        /// </summary>
        [ProtoMember(9)] public List<int> IdStoresTransferTo { get; set; }

        /// <summary>
        /// Language of the store's documents ("fr" or "en").
        /// </summary>
        [ProtoMember(10)] public string Lang { get; set; }

        /// <summary>
        /// Tax code of the store's province; none means the default one.
        /// </summary>
        [ProtoMember(11)] public char TaxCode { get; set; }

        [ProtoMember(12)] public string Tax1 { get; set; }
        [ProtoMember(13)] public string Tax2 { get; set; }

        [ProtoMember(14)] public int IdImage { get; set; }
        [ProtoMember(15)] public int LogoWidth { get; set; }

        /// <summary>
        /// Header of the receipts (address, phone, ...).
        /// </summary>
        [ProtoMember(16)] public string PrintTop { get; set; }
        [ProtoMember(17)] public string PrintBottomInStore { get; set; }
        [ProtoMember(18)] public string PrintBottomOnline { get; set; }
        [ProtoMember(19)] public string PrintReservationBottom { get; set; }
        [ProtoMember(20)] public string QRCodeMsg { get; set; }
        [ProtoMember(21)] public string QRCodeUrl { get; set; }

        /// <summary>
        /// Address(es) of the store's administrator; null means the company's.
        /// </summary>
        [ProtoMember(22)] public string EmailAdmin { get; set; }

        /// <summary>
        /// Address(es) the supplier orders are sent from; null means the company's.
        /// </summary>
        [ProtoMember(23)] public string EmailSupplierOrder { get; set; }

        /// <summary>
        /// Address(es), separated by commas or semicolons, that receive a copy of the e-mails
        /// sent to the store's customers.
        /// </summary>
        [ProtoMember(24)] public string EmailCustomer { get; set; }

        [ProtoMember(25)] public bool DisableEmailNotificationCashierUnbalance { get; set; }

        [ProtoMember(26)] public OpeningHours OpeningHours { get; set; }

        // Asked by the admin form when it saves the store; not kept.
        public bool CopyAllStoreFooter { get; set; }
        public bool CopyAllStoreLogo { get; set; }
        public bool CopyAllStoreTaxes { get; set; }

        bool? _isDefault;

        /// <summary>
        /// The company's default store (the form may set it to make this store the default).
        /// </summary>
        public bool IsDefault
        {
            get => _isDefault ?? (Id != 0 && Id == Settings.Current.IdStoreDefault);
            set => _isDefault = value;
        }

        public string NameNotNull => string.IsNullOrWhiteSpace(Name) ? "#" + Id : Name;

        public char TaxCodeEffective => TaxCode != '\0' ? TaxCode : Transaction.DefautTaxQuebec;

        [JsonIgnore]
        public MailAddress[] EmailCustomers
        {
            get
            {
                var emails = WebSite.SendEmail.SplitEmails(EmailCustomer);
                if (emails == null) return new MailAddress[0];
                return emails.Select(e => new MailAddress(e)).ToArray();
            }
        }

        public string UrlLogo => IdImage != 0 ? Product.GetUrlPicture(IdImage, NameNotNull) : null;

        /// <summary>
        /// Whether the store offers this way of getting an order: pickup at the store, shipping by
        /// mail (its own or from its inventory) or local delivery / drop locations.
        /// </summary>
        public bool Can(DeliveryOption option)
        {
            switch (option)
            {
                case DeliveryOption.Undefined:
                    return true;
                case DeliveryOption.PickupInStore:
                case DeliveryOption.PickupInStoreAllowed:
                case DeliveryOption.PickupCurbside:
                case DeliveryOption.Pickup:
                case DeliveryOption.Shop:
                case DeliveryOption.ShipToStore:
                case DeliveryOption.CashAndCarry:
                case DeliveryOption.Eat:
                    return InventoryForPickup;
                case DeliveryOption.ShippedByMail:
                case DeliveryOption.Carrier:
                case DeliveryOption.MailShop:
                case DeliveryOption.MailPickup:
                case DeliveryOption.ShipDay:
                    return ShipByMail || InventoryForShipping;
                case DeliveryOption.Local:
                case DeliveryOption.DropLocations:
                case DeliveryOption.Delivery:
                case DeliveryOption.DeliveryPlanned:
                    return ShipLocal;
                case DeliveryOption.Transfer:
                    return Enable;
            }
            return false;
        }

        public bool CanTransferTo(int id)
        {
            if (id == Id) return false;
            return IdStoresTransferTo == null || IdStoresTransferTo.Contains(id);
        }

        public override string ToString() => NameNotNull;
    }
}
