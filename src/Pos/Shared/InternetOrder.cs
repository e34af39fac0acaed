using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Data;
using System.Data.SqlClient;
using Bambora;
using Oblelor;
using Oblelor.Email;
using Oblelor.Models;
using Oblelor.Products;
using Oblelor.Security;
using Newtonsoft.Json.Linq;
using Util = Pos.Shared.Util;
using System.Diagnostics;
using System.Web.UI.WebControls;
using Oblelor.Database;
using System.Threading.Tasks;
using Pos.Shared;
using WebSite;
using Formatting = Newtonsoft.Json.Formatting;
using Newtonsoft.Json;
using ProtoBuf;

namespace Pos.Shared
{
    [DataContract]
    public class InternetOrder : IProtoBufSerializable, ISerialized, IType, IStandardObject, IReservation
    {
        public IDateTimeProvider DateTimeProvider = new RealDateTimeProvider();

        public delegate void ChangedDelegate(InternetOrder sender);

        public const string QueryStringId = "idOrder";

        private const string Prefix = "C";

        private IDatabase _db;
        private ISettings _settings;

        public string Currency = "CAD";

        public InternetOrder()
        {
            Type = TransactionType.Sales;
            Status = InternetOrderStatus.Initial;
            Lines = new List<OrderLine>();
            IdTemporary = Guid.NewGuid();
            TaxCode = 'S';
        }

		public IDatabase Db { get => _db ?? GlobalDb.DefaultNotNull; set => _db = value; }
        public ISettings Settings { get => _settings ?? GlobalSettings.DefaultNotNull; set => _settings = value; }

        public bool VirtualInvoice { get; set; }

        /// <summary>
        ///     To set it as a POS invoice
        /// </summary>
        [DataMember(Order = 1)]
        public int Id { get; set; }

        /// <summary>
        /// Do not use value datamembered in order ... !!
        /// </summary>
        [DataMember(Order = 2)]
        private int _idCustomer { get; set; }
        public int IdCustomer
        {
            get { return _idCustomer; }
            set
            {
                if (_idCustomer != value)
                {
                    _idCustomer = value;
                    AssignTaxCode();
                    if (Payments != null)
                    {
                        Payments.Amounts = new Dictionary<PaymentMethod, decimal>();
                    }
                }
            }
        }

        [DataMember(Order = 56)]
        private decimal _shippingCost;

        public void AssignTaxCode()
        {
            var shippingAddress = GetEffectiveShippingAddress();
            if (shippingAddress != null)
            {
                TaxCodeIfShipping = shippingAddress.IsFromCanada ? Tax.GetTaxCodeForProvince(shippingAddress.RegionCode) : 'Z';
            }

            if (IsShippedByMail)
            {
                TaxCode = TaxCodeIfShipping;
            }
            else
            {
                TaxCode = Db.Stores.Get(IdStore)?.TaxCodeEffective ?? Transaction.DefautTax;
            }
        }

        /// <summary>
        /// Value to be serialized in inter-process communication
        /// </summary>
		[DataMember(Order = 3)]
        public DateTime DateCreated { get; set; }

        [DataMember(Order = 4)]
        public DateTime DateModified { get; set; }

        /// <summary>
        /// Date saved in user local time ... but parsed in UTC
        /// </summary>
        [DataMember(Order = 5)]
        public DateTime DateClientSent { get; set; }

        public InternetOrderStatus Status { get; set; }

        [DataMember(Order = 6)]
        public int StatusInt { get => (int)Status; set => Status = (InternetOrderStatus)value; }

        public TransactionType Type { get; set; }
        [DataMember(Order = 7)]
        public int TypeInt { get => (int)Type; set => Type = (TransactionType)value; }

        [DataMember(Order = 8)]
        public string Notes { get; set; }
        [DataMember(Order = 9)]
        public string PaymentMode { get; set; }

        /// <summary>
        /// POS password user
        /// </summary>
        [DataMember(Order = 11)]
        public string AssignedTo { get; set; }

        [DataMember(Order = 12)]
        public bool SourceWeb { get; set; }

        [DataMember(Order = 13)]
        public int IdStore { get; set; }

        [DataMember(Order = 14)]
        [ObsoleteAttribute("Use DeliveryOption")]
        public bool NoShipping { get; set; }
        [DataMember(Order = 65)]
        public DeliveryOption _Deliver { get; set; }

        [JsonProperty]
        public DeliveryOption Delivery
        {
            get
            {
                // Migration of old parameter
                if (_Deliver == DeliveryOption.Undefined)
                {
                    if (IsShipping)
                    {
                        if (ShippingUsingCarrier)
                        {
                            _Deliver = DeliveryOption.Carrier;
                        }
                        else if (ShippingLocal)
                        {
                            _Deliver = DeliveryOption.Local;
                        }
                        else
                        {
                            _Deliver = DeliveryOption.ShippedByMail;
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(DropLocation))
                    {
                        _Deliver = DeliveryOption.DropLocations;
                    }
                    else
                    {
                        _Deliver = DeliveryOption.PickupInStore;
                    }
                }

                if (Id != 0 && _Deliver == DeliveryOption.PickupInStoreAllowed)
                {
                    _Deliver = DeliveryOption.PickupInStore;
                }
                return _Deliver;
            }
            set
            {
                if (value != _Deliver)
                {
                    _Deliver = value;
                }
            }
        }

        [DataMember(Order = 16, EmitDefaultValue = false)]
        [ObsoleteAttribute("Use DeliveryOption")]
        public bool ShippingUsingCarrier { get; set; }

        [DataMember(Order = 58, EmitDefaultValue = false)]
        [ObsoleteAttribute("Use DeliveryOption")]
        public bool ShippingLocal { get; set; }

        public bool CanBeShipped => Lines.Where(l => l.Product != null).All(l => l.Product.CanBeShipped);

        public bool IsShipping
        {
            get
            {
                if (_Deliver == DeliveryOption.Undefined)
                {
                    return !NoShipping;
                }
                return IsShippedByMail || Delivery == DeliveryOption.DropLocations || Delivery == DeliveryOption.Local;
            }
        }

        [DataMember(Order = 15)]
        public char TaxCode { get; set; }

        public char TaxCodeIfShipping { get; set; }

        /// <summary>
        /// Used when the order is not in Oblelor.DatabaseInterface (only in logic AdminSite).
        /// </summary>
        [DataMember(Order = 19)]
        public decimal TotalLastKnown { get; set; }

        [DataMember(Order = 20)]
        public List<OrderLine> Lines { get; set; }

        [DataMember(Order = 21)]
        public Guid IdTemporary { get; set; }

        [DataMember(Order = 22)]
        public Payments Payments = new Payments();

        [DataMember(Order = 24)]
        public decimal? ShippingOverride { get; set; }

        [DataMember(Order = 25, EmitDefaultValue = false)]
        public int IdStoreTransferTo { get; set; }

        [DataMember(Order = 34)]
        public List<GiftAmount> GiftCards { get; set; }

        [DataMember(Order = 31)]
        /// <summary>
        /// This is the checked promo code ...
        /// </summary>
        public List<string> PromoCodes { get; set; }

        [DataMember(Order = 32)]
        public string Source { get; set; }

        [DataMember(Order = 33, EmitDefaultValue = false)]
        public DateTime DoNotContactUntil { get; set; }

        [DataMember(Order = 35, EmitDefaultValue = false)]
        /// <summary>
        /// OBSOLETE
        /// </summary>
        public DateTime Appointement { get; set; }

        [DataMember(Order = 39, EmitDefaultValue = false)]
        public PeriodOfTheDay AppointementPeriodOfTheDay { get; set; }

        [DataMember(Order = 36)]
        /// <summary>
        ///     Id of the Customer who refer a new Customer account
        /// </summary>
        public int IdReferrer { get; set; }

        [DataMember(Order = 37, EmitDefaultValue = false)]
        public decimal SecurityDepositMade { get; set; }

        [DataMember(Order = 38)]
        public HashSet<int> AbandonCartNotificationProducts { get; set; }

        [DataMember(Order = 40, EmitDefaultValue = false)]
        public long PaymentAuthorizationCode { get; set; }

        /// <summary>
        /// Communication with Bambora, not included in processing
        /// </summary>
        [DataMember(Order = 41)]
        public string GatewayIdTransaction { get; set; }

        /// <summary>
        /// If a gift card require include product in the order, this order have subitems. For the customer
        /// it is important to never remove these items ...
        /// </summary>	
        [DataMember(Order = 42)]
        public bool DisableSubItems { get; set; }

        [DataMember(Order = 43)]
        public string DropLocation { get; set; }

        [DataMember(Order = 44)]
        public bool? HasShippingAddress { get; set; }

        [DataMember(Order = 45)]
        public Address ShippingAddress { get; set; }

        [DataMember(Order = 51)]
        public Address BillingAddress { get; set; }

        [DataMember(Order = 49)]
        public Signature Signature { get; set; }

        [DataMember(Order = 50, EmitDefaultValue = false)]
        public Signature SignaturePayment { get; set; }

        [DataMember(Order = 59, EmitDefaultValue = false)]
        public List<MessageOrNote> MessagesOrNotes { get; set; }

        [DataMember(Order = 60, EmitDefaultValue = false)]
        public DateTime DatePlanned { get; set; }

        [DataMember(Order = 61, EmitDefaultValue = false)]
        //+ with each line
        public decimal PreparationFee { get; set; }

        [DataMember(Order = 62, EmitDefaultValue = false)]
        public decimal GlobalDiscount { get; set; }

        [DataMember(Order = 63, EmitDefaultValue = false)]
        public decimal AmountPayWithPoints { get; set; }
        [DataMember(Order = 72, EmitDefaultValue = false)]
        public decimal AmountPayWithPointsOriginal { get; set; }

        [DataMember(Order = 66, EmitDefaultValue = false)]
        public int IdTransactionRelated { get; set; }

        [DataMember(Order = 67, EmitDefaultValue = false)]
        public OnlineCardValidation OnlineCardValidation { get; set; }

        [DataMember(Order = 68, EmitDefaultValue = false)]
        public string Categorization { get; set; }

        [DataMember(Order = 69, EmitDefaultValue = false)]
        public string Emplacement { get; set; }

        [DataMember(Order = 70, EmitDefaultValue = false)]
        public int PickupNip { get; set; }

        [DataMember(Order = 71, EmitDefaultValue = false)]
        public DateTime DateReady { get; set; }

        [DataMember(Order = 73, EmitDefaultValue = false)]
        public string PaymentContinueLink { get; set; }

        [DataMember(Order = 99)]
        public bool IsDeleted { get; set; }

        public decimal PointsCalculated { get; set; }

        public int PointsGranted { get; set; }

        public string AdjustementCategory { get; set; }

        /// <summary>
        /// POS password user who confirmed it
        /// </summary>
        public string BilledBy { get; set; }

        [DataMember(Order = 54)]
        public string Carrier { get; set; }

        [DataMember(Order = 55)]
        public string CarrierClientId { get; set; }

        [DataMember(Order = 57)]
        public bool HasPreparationFee { get; set; }

        public bool IsShippedByMail => Delivery == DeliveryOption.ShippedByMail || Delivery == DeliveryOption.Carrier;

        public int? Score
        {
            get
            {
                if (DatePlanned == DateTime.MinValue)
                {
                    return null;
                }

                var date = DateReady;
                if (date == DateTime.MinValue)
                {
                    date = DateTime.Today;
                }
                return (int)DatePlanned.Subtract(date.Date).TotalDays;
            }
        }

		public string Barcode => IdStr;

		public ObjectType ObjType => ObjectType.Reservation;

		public DateTime Date
		{
			get
			{
                if (DateClientSent != DateTime.MinValue)
                {
                    return DateClientSent;
                }
                return DateCreated;
            }
		}

		public Tax Tax => DatabaseInterface.GetTaxe(TaxCode);

		/// <summary>
		///     For example, R0025
		/// </summary>
		public string IdStr => GetStringId(Id) ?? string.Empty;

        public string IdAndPin => PickupNip != 0 ? string.Format("{0} [{1}]", IdStr, PickupNip) : IdStr;

        public string AppointementPeriodOfTheDayStr
        {
            get
            {

                switch (AppointementPeriodOfTheDay)
                {
                    case PeriodOfTheDay.Undefined: return string.Empty;
                    case PeriodOfTheDay.Am: return "Matin";
                    case PeriodOfTheDay.Noon: return "Midi";
                    case PeriodOfTheDay.Pm: return "Après midi";
                    case PeriodOfTheDay.Evening: return "Soir";
                    default: return AppointementPeriodOfTheDay.ToString();
                }
            }
        }


        /// <summary>
        /// Total of product
        /// </summary>
        public int NbItems => Lines.Sum(l => l.NbItems);

        public decimal NbItemsDecimal => Lines.Sum(l => l.NbItems);

        public long NbItemsChecked => Lines.Where(l => l.Reserved).Sum(l => l.NbItems);

		#region Attributs de haut niveau

        public string GetWebUrl(bool visibleByTheCustomer)
        {
            var url = Util.GetWebUrl(Id, false) + (visibleByTheCustomer ? "&highlight=true" : null);
            return url;
        }
        public string GetUrlEmail(bool showMsgLink, bool hideProducts = false)
        {
            var url = Pos.Shared.Settings.Current.WebSiteOblelor + $"/reservation?{QueryStringId}={Id}&pass={ComputePass()}";
            if (showMsgLink)
            {
                url += "&showMsgLink=true";
            }
            if (hideProducts)
            {
                url += "&hideProducts=true";
            }
            return url;
        }


		public bool IsEmpty => Lines == null || Lines.Count == 0;
        
        /// <summary>
        /// Current lang in the current fiche ...
        /// </summary>
        public string Lang
        {
            get
            {
                return Customer?.Lang ?? Translation.Lang;
            }
        }

        #endregion

        #region Méthodes d'affaire

        public static string GetStringId(int id)
        {
            if (id == 0)
            {
                return null;
            }
            return Prefix + id;
        }
        
        public void AddNote(MessageOrNote messageOrNote)
        {
            messageOrNote.Date = DateTime.UtcNow;
            messageOrNote.Tag = Guid.NewGuid();
            if (MessagesOrNotes == null)
            {
                MessagesOrNotes = new List<MessageOrNote>();
            }

            MessagesOrNotes.Add(messageOrNote);
        }

		public void LockPrice(bool lockDescription = false)
		{
			foreach (var line in Lines)
			{
				line.DiscountManual = line.Discount;
                line.UnitPriceOverrided = line.UnitPrice;
                line.StampMultiplierManual = line.StampMultiplierEffective;
                if (lockDescription)
                {
                    line.TitleOverride = line.Title;
                }
            }
        }

        /// <summary>
        /// Only called from within the server 
        /// </summary>
        public OrderLine AddProductInternal(Product product, decimal qty = 1m)
        {
            if (product == null)
            {
                throw new Exception("AddProductInternal - Product not found");

            }

            if (product.Status == ProductStatus.NotForSale && Type == TransactionType.Sales)
            {
                return null;
            }


            lock (this)
            {
                if (Lines == null)
                {
                    Lines = new List<OrderLine>();
                }

                OrderLine line = null;

                // S'il s'agit d'un article modifiable ajouter dans cet article plutôt qu'une autre ligne
                var isScanSeparatedLine = product.IsSeparateLineEffective || (!SourceWeb && this.Settings.GetAsBool("ScanSeparatedLine"));

                if (product.IsPriceDefined && !Pos.Shared.Settings.Current.ScanSeparatedLine && !isScanSeparatedLine)
                {
                    line = Lines.FirstOrDefault(l => l.Product != null && l.Product.Id == product.Id && l.TitleOverride == null && l.DiscountManual == null && l.Quantity > 0);
                }

                if (line == null)
                {
                    line = new OrderLine();
                    line.IdProduct = product.Id;

                    // Flag a reserved for customer preference
                    line.Reserved = Pos.Shared.Settings.Current.ReservationItemCheckedWhenAdded;
                    line.DateAdded = DateTimeProvider.UtcNow;
                    Lines.Add(line);

                    if (isScanSeparatedLine)
                    {
                        line.TitleOverride = line.Title;
                    }
                }

                line.Quantity += qty;
                return line;
            }
        }

        /// <summary>
        /// Possibility to be contacted before or after birthday
        /// </summary>
        /// <returns></returns>
        public bool GetIsBirthday()
        {
            if (IdCustomer == 0 || Customer == null)
            {
                return false;
            }

            var birthdate = Customer.BirthDay;
            if (birthdate == DateTime.MinValue)
            {
                return false;
            }

            var now = DateTimeProvider.Now.Date;
            if (birthdate.Day == now.Day && birthdate.Month == now.Month)
            {
                return true;
            }

            var variance = Pos.Shared.Settings.Current.BirthdayVariance;
            if (variance > 0)
            {
                for (var day = 1; day <= variance; day++)
                {
                    var birhdayPlus = birthdate.AddDays(day);
                    if (birhdayPlus.Day == now.Day && birhdayPlus.Month == now.Month)
                    {
                        return true;
                    }

                    var birhdayMinus = birthdate.AddDays(-day);
                    if (birhdayMinus.Day == now.Day && birhdayMinus.Month == now.Month)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public Promotion PromoCodeAdd(string promoCode, out string msg)
        {
            msg = null;
            if (string.IsNullOrWhiteSpace(promoCode))
            {
                return null;
            }

            promoCode = promoCode.ToLower();
            if (PromoCodes == null)
            {
                PromoCodes = new List<string>();
            }
            else
            {
                var exist = PromoCodes.Any(c => c.Equals(promoCode, StringComparison.CurrentCultureIgnoreCase));
                if (exist)
                {
                    return null;
                }
            }

            PromoCodes.Add(promoCode);
            var promotion = Promotion.FilterByContext(DatabaseInterface.GetPromotions(), this).Where(p => !string.IsNullOrWhiteSpace(p.PromoCode)).FirstOrDefault(p => p.PromoCode.Equals(promoCode, StringComparison.CurrentCultureIgnoreCase));
            if (promotion == null)
            {
                var promoDef = DatabaseInterface.GetPromotions().FirstOrDefault(p => p.PromoCode != null && p.PromoCode.Equals(promoCode, StringComparison.CurrentCultureIgnoreCase));
                if (promoDef != null)
                {
                    var promoDefWithoutCondition = Util.Clone(promoDef);
                    promoDefWithoutCondition.ConditionTotal = 0;
                    if (Promotion.FilterByContext(new[] { promoDefWithoutCondition }, this).FirstOrDefault() != null)
                    {
                        msg = string.Format("Le code de promotion '{0}' s'applique seulement à l'achat de {1:c}", promoCode, promoDef.ConditionTotal);
                    }
                }

                PromoCodes.Remove(promoCode);
                return null;
            }

            if (promotion.IsSingleUsePerCustomer)
            {
                if (Customer?.PromoCodeUsed != null)
                {
                    if (Customer.PromoCodeUsed.TryGetValue(promoCode, out var id))
                    {
                        msg = string.Format(Translation.GetText("PromotionCodeAlreadyUsed"), promoCode, id);
                        PromoCodes.Remove(promoCode);
                        return null;
                    }
                }
            }

            foreach (var line in Lines)
            {
                if (promotion.MeetConditionX(line.Product) || promotion.MeetConditionY(line.Product))
                {
                    if (line.Product.Price != 0)
                    {
                        if (line.UnitPriceOverrided != null && line.DiscountManual != null)
                        {
                            line.UnitPriceOverrided = null;
                            line.DiscountManual = null;
                        }
                    }
                }
            }

            ShippingOverride = null;

            if (Pos.Shared.Settings.Current.PromoCodeMultiple == false)
            {
                // Only one promo per order ...
                PromoCodes.RemoveAll(c => c != promoCode);
            }
            Recalculate();

            return promotion;
        }

        /// <summary>
        ///     Do a recalculation, that force to save it ...
        /// </summary>
        /// <param name="code"></param>
        public void PromoCodeRemove(string code)
        {
            if (PromoCodes != null && code != null)
            {
                PromoCodes.Remove(code.ToLower());
                Recalculate();
            }
        }

        public decimal Tax1 => _tax1;

        [DataMember(Order = 100)]
		public decimal _tax1;

        public decimal Tax2 => _tax2;

        [DataMember(Order = 101)]
		public decimal _tax2;

        private void CalculateTax1()
        {
            if (Type != TransactionType.Sales)
            {
                _tax1 = 0;
                return;
            }

            _tax1 = GetTax1();
        }

        private void CalculateTax2()
        {
            if (Type != TransactionType.Sales)
            {
                _tax2 = 0;
                return;
            }

            _tax2 = GetTax2();
        }

        public decimal TotalDiscount => Discount + GlobalDiscount;

		public decimal SubTotalItem => Lines.Sum(l => l.GetSubTotalIncludingSubItems(this)) - GlobalDiscount - AmountPayWithPoints;

        /// <summary>
        /// Sous total excluant article hors-stock
        /// </summary>
        public decimal SubTotalItemInStock => Math.Min(SubTotalItem, Lines.Where(l => l.Product == null || l.Product.IsInStock(this)).Sum(l => l.GetSubTotalIncludingSubItems(this)));

		[JsonProperty]
        public decimal SubTotalItemThatGiveFreeShipping => Lines.Where(l => !l.NoFreeShipping).Sum(l => l.GetSubTotalIncludingSubItems(this)) - GlobalDiscount - AmountPayWithPoints;

		[JsonProperty]
        public decimal SubTotalItemHaveShippingCost => Lines.Where(l => l.Product != null && l.Product.ShippingCost >= 0).Sum(l => l.GetSubTotalIncludingSubItems(this));

        /// <summary>
        /// Frais de transport
        /// </summary>
		public decimal ShippingCost
        {
            get
            {
                if (!IsShipping)
                {
                    return 0;
                }
                if (Delivery == DeliveryOption.Carrier)
                {
                    return 0;
                }

                var cost = ShippingCostIfShipping;
                if (cost < 0)
                {
                    if (!ShippingOverride.HasValue)
                    {
                        cost = 0;
                    }
                }

                return cost;
            }
            set => _shippingCost = value;
        }

        /// <summary>
        /// Frais de transport même si expédiement n'est pas sélectionné
        /// </summary>
        public decimal ShippingCostIfShipping
        {
            get
            {
                if (ShippingOverride.HasValue)
                {
                    return ShippingOverride.Value;
                }
                return _shippingCost;
            }
        }

        public bool IsCustomerFromCanada
        {
            get
            {
                var shippingAddress = GetEffectiveShippingAddress();
                return shippingAddress.IsFromCanada;
            }
        }

        [JsonProperty]
        public decimal SubTotal => SubTotalItem + ShippingCost + PreparationFee;

		[JsonProperty]
        public decimal Taxes => Math.Round(_tax1 + _tax2, 2);

        [JsonProperty]
        public decimal Total => SubTotal + Taxes;

        /// <summary>
        ///     ATTENTION: limite à 9999999.99$
        /// </summary>
        public decimal CostTotal
        {
            get
            {
                if (IsEmpty)
                {
                    return 0;
                }
                return Lines.Sum(l => l.Quantity * l.Product.CostTotal);
            }
        }

        public string StatusItems => Util.DecimalToString(Lines.Where(l => l.Reserved).Sum(l => Math.Abs(l.Quantity)), false) + "/" + Util.DecimalToString(Lines.Sum(l => Math.Abs(l.Quantity)), false);

        public decimal Discount => Lines.Where(l => l.Discount > 0).Sum(l => l.Discount);

        public int GetCurrentPromotionCacheVersion()
        {
            return Promotion.CacheVersion + DateTimeProvider.Now.DayOfYear ;
        }

        private int _priceCachingVersion;

        /// <summary>
        /// Only valid for a specific point in time (when created).
        /// Refresh delay is one week.
        /// </summary>
        private List<Promotion> _promotionsCaching;

        private Dictionary<int, PromotionPercentage> _bestPromotionCachingById;
        private Dictionary<string, PromotionPercentage> _bestPromotionCachingByKey;
        /// <summary>
        /// Specific For when an element is affected several times ... speed up the whole process ...
        /// </summary>
        public PromotionPercentage GetBestPromotion(Product product)
        {
            if (this != AnonymousInternetOrder && SourceWeb)
            {
                // Find the right context ... do we have promotions attached or not ??
                if ((IdCustomer == 0 || Customer == null) || (Customer.IsDefaultGroup && !GetIsBirthday()))
                {
                    if (PromoCodes == null || PromoCodes.Count == 0)
                    {
                        return AnonymousInternetOrder.GetBestPromotion(product);
                    }
                }
            }

            lock (this)
            {
                if (_priceCachingVersion != GetCurrentPromotionCacheVersion())
                {
                    _promotionsCaching = null;
                    _bestPromotionCachingById?.Clear();
                    _bestPromotionCachingByKey?.Clear();
                    _priceCachingVersion = GetCurrentPromotionCacheVersion();
                }
            }

            PromotionPercentage re = default (PromotionPercentage);
            if (product == null)
            {
                return re;
            }
            var productKey = product.GroupByKeyOrId;

            lock (this)
            {
                var add = false;
                if (product.Id != 0)
                {
                    if (_bestPromotionCachingById != null && _bestPromotionCachingById.TryGetValue(product.Id, out re))
                    {
                        add = true;
                    }
                }
                else if (_bestPromotionCachingByKey != null && _bestPromotionCachingByKey.TryGetValue(productKey, out re))
                {
                    add = true;
                }

                if (add == false)
                {
                    if (_promotionsCaching == null)
                    {
                        _promotionsCaching = Promotion.FilterByContext(DatabaseInterface.GetPromotions(), this).ToList();
                    }

                    re = product.GetBestRebate(_promotionsCaching);
                    if (product.Id != 0)
                    {
                        if (_bestPromotionCachingById == null)
                        {
                            _bestPromotionCachingById = new Dictionary<int, PromotionPercentage>();
                        }
                        _bestPromotionCachingById.Add(product.Id, re);
                    }
                    else if (productKey != null)
                    {
                        if (_bestPromotionCachingByKey == null)
                        {
                            _bestPromotionCachingByKey = new Dictionary<string, PromotionPercentage>();
                        }
                        _bestPromotionCachingByKey.Add(productKey, re);
                    }
                }

                return re;
            }
        }

        /// <summary>
        /// Full Caching for one order or one instance
        /// </summary>
        /// <param name="product"></param>
        /// <returns></returns>
        public decimal GetPriceOf(Product product)
        {
            if (product == null)
            {
                return 0;
            }
            var db = product.Db ?? (product.Db = GlobalDb.DefaultNotNull);
            return db.CachingPrice.GetPrice(product, this);
        }

        // For the interface only ...
        public decimal ComputePriceOf(IProduct product)
        {
            return GetPriceAndPromotionOf((Product)product)?.Price ?? 0;
        }

        public class PricePromotion
        {
            public decimal Price;
            public Promotion Promotion;
        }
        public PricePromotion GetPriceAndPromotionOf(Product oProduct)
        {
            if (oProduct == null)
            {
                return null;
            }
            var re = new PricePromotion();

            // Check if there is a better promotion
            var promotion = GetBestPromotion(oProduct);
            re.Promotion = promotion.SinglePromo;

            var discountAmount = 0m;

            // Calculation with the Price declared in the Product so as not to create a loop ...
            if (re.Promotion != null)
            {
                discountAmount = re.Promotion.RebateAmount(oProduct);
            }

            re.Price = oProduct.Price - discountAmount;

            // Apply liquidation promotion, if any
            if (oProduct.PriceLiquidation != 0)
            {
                if (oProduct.PriceLiquidation < re.Price)
                {
                    re.Price = oProduct.PriceLiquidation;
                    re.Promotion = DatabaseInterface.GetPromotion(Promotion.IdPromotionLiquidation); // Liquidation ...
                }
            }

            return re;
        }

        /// <summary>
        /// Combine items when possible for simplification ...
        /// </summary>
        private void CombineLines()
        {
            if (!Pos.Shared.Settings.Current.ScanSeparatedLine || SourceWeb)
            {
                var linesToCheck = Lines.Where(l => l.UnitPriceOverrided == null && l.TitleOverride == null && l.Quantity > 0 && l.Product != null && !l.Product.IsSeparateLineEffective).ToList();
                for (var x = 0; x < linesToCheck.Count; x++)
                {
                    var line1 = linesToCheck[x];
                    for (var y = x + 1; y < linesToCheck.Count; y++)
                    {
                        var line2 = linesToCheck[y];

                        if (line2.IdProduct != line1.IdProduct || line2.PromotionActive != line1.PromotionActive || line2.Reserved != line1.Reserved)
                        {
                            continue;
                        }

                        if (line2.UnitPriceOverrided != null || line1.UnitPriceOverrided != null)
                        {
                            continue;
                        }

                        // Same discount group (for an embargo) ...
                        if (Math.Round(line2.DiscountPercentage, 1) != Math.Round(line1.DiscountPercentage, 1))
                        {
                            continue;
                        }

                        if (line1.TitleOverride != line2.TitleOverride)
                        {
                            continue;
                        }

                        if (line1.DiscountManual != null || line2.DiscountManual != null)
                        {
                            continue;
                        }

                        line1.Quantity += line2.Quantity;
                        line1.DiscountCalculated += line2.DiscountCalculated;

                        Lines.Remove(line2);
                        linesToCheck.Remove(line2);
                        y--;
                    }
                }
            }
        }
        /// <summary>
        /// Appelé uniquement par Système de caisse ou site web. Le site administrateur utilise DatabaseInterface.RecalculateInternetOrder
        /// </summary>
        public void RecalculateBase(IEnumerable<Promotion> promotionsFilteredByContext)
        {
            lock (this)
            {
                if (Type != TransactionType.Sales)
                {
                    return;
                }

                if (Status == InternetOrderStatus.Cancelled)
                {
                    return;
                }

                var bypass = NbItemsDecimal;

				// Add TX/VAT for Z items ...
				SetTaxCodeNoTaxIfMoreThanX();

                // Important car le sous total est utilisé pour promo
                CombineLines();

                // Adjust the price
                RecalculateDiscount(promotionsFilteredByContext);

                // Calculate the points ... before shipping ... as a promo code can have a shipping promo and a stamp promo
                RecalcultePoints(promotionsFilteredByContext);

                // Do this until the end ...
                CalculateShipping(Promotion.FilterByShipping(promotionsFilteredByContext));

                // Again, when removing the promo ...
                CombineLines();

                foreach (var line in Lines)
                {
                    if (line.PromotionActive != null)
                    {
                        line.PromotionalCodeUsed = line.PromotionActive.DescriptionFr;
                    }
                    else
                    {
                        // No matching promotion, either a manual operation
                        if (line.DiscountManual == null || line.DiscountManual.Value == 0)
                        {
                            if (line.PromotionalCodeUsed != null)
                            {
                                line.PromotionalCodeUsed = null;
                                continue;
                            }
                        }

                        if (line.DiscountManual != null && line.DiscountManual.Value > 0 && line.PromotionalCodeUsed == null)
                        {
                            line.PromotionalCodeUsed = "Manual";
                        }
                    }
                }

                CalculateTax1();
                CalculateTax2();

                AdjustAmountWithPointsAndTaxes();
            }
        }

        private void SetTaxCodeNoTaxIfMoreThanX()
        {
            var taxxables = Lines.Where(l => l.Product != null && l.Product.NoTaxIfMoreThanX);
            var totalTaxable = taxxables.Sum(l => l.Quantity);

            // If With the current qty there will be a tax code with no tax ... 
            if (totalTaxable >= 6)
            {
                foreach (var taxxable in taxxables)
                {
                    taxxable.SetTaxCode(Pos.Shared.Tax.Cache('Z'));
                }
            }
            else
            {
                foreach (var taxxable in taxxables)
                {
                    taxxable.SetTaxCode(null);
                }
            }
        }

        private void RecalculateDiscount(IEnumerable<Promotion> promotionsFilteredByContext)
        {
            var promotionIndividualProductArray = Promotion.FilterByRebateSingle(promotionsFilteredByContext).ToArray();
            if (promotionIndividualProductArray.Length > 0)
            {
                foreach (var line in Lines)
                {
                    FindBestSinglePromotionForLine(line, promotionIndividualProductArray);
                }
            }

            {
                var promoArticleChoice = promotionsFilteredByContext.Where(t => t.Template == Promotion.TemplateType.ArticleOfChoiceAt);
                foreach (var promotionArticleChoice in promoArticleChoice) //ok
                {
                    if (promotionArticleChoice.ApplyArticleOfChoice(this))
                    {
                        break;
                    }
                }
            }

            // Ca va pour la prochaine année !
            var groupBestPercentages = Promotion.FilterByRebateGroup(promotionsFilteredByContext);
            // Ordre des promotions de groupes , X acheté ou Y acheté bonjour les calculs !!! 
            foreach (var p in groupBestPercentages.OrderByPriority()) 
            {
                p.AssignDiscountToGroup(this);
            }
        }

        private void FindBestSinglePromotionForLine(OrderLine line, IEnumerable<Promotion> promotionIndividualProduct)
        {
            if (line.DiscountManual != null)
            {
                return;
            }

            if (line.Product == null)
            {
                return;
            }

            // Find promotion "Liquidation" !
            var promotionLiquidation = promotionIndividualProduct.FirstOrDefault(p => p.Id == Promotion.IdPromotionLiquidation);
            if (promotionLiquidation != null)
            {
                if (line.Product.PriceLiquidation > 0 && line.Product.PriceLiquidation < line.GetUnitPrice())
                {
                    line.DiscountCalculated = line.Quantity * (line.GetUnitPrice() - line.Product.PriceLiquidation);
                    line.PromotionActive = promotionLiquidation;
                    line.PromotionGroupDiscountPercentage = decimal.Zero;
                }
            }

            if (line.Product.CannotHaveRebate)
            {
                return;
            }

            // Trouver la meilleure promotion
            foreach (var promotion in promotionIndividualProduct)
            {
                var discountAmount = promotion.RebateAmount(line.Product, line.GetUnitPrice(), line.Quantity);
                if (discountAmount > 0)
                {
                    if (discountAmount > line.DiscountCalculated)
                    {
                        line.DiscountCalculated = discountAmount;
                        line.PromotionActive = promotion;
                        line.PromotionGroupDiscountPercentage = decimal.Zero;
                    }
                }
            }
        }

        private void RecalcultePoints(IEnumerable<Promotion> promotionsFilteredByContext)
        {
            _RecalcultePoints(promotionsFilteredByContext);
        }

        private void _RecalcultePoints(IEnumerable<Promotion> promotionsFilteredByContext)
        {
            if (DatabaseInterface.HasPoint == false)
            {
                PointsCalculated = 0;
                return;
            }
            var allowPoints = CanHavePoints; 

            foreach (var line in Lines)
            {
                line.PromotionPoints = null;
                if (line.StampMultiplierManual == 0 && line.Quantity > 0)
                {
                    line.StampMultiplierManual = null;
                }
                line.StampMultiplier = allowPoints ? 1 : 0;
            }

            if (allowPoints == false)
            {
                PointsCalculated = 0;
                return;
            }

            var promotionPointsFilteredByContext = Promotion.FilterByPoints(promotionsFilteredByContext).ToArray();
            var totalPointsCalculated = 0m;
            foreach (var line in Lines)
            {
                totalPointsCalculated += line.ComputePointsValue(promotionPointsFilteredByContext);
            }

            if (Pos.Shared.Settings.Current.PointsNotGivenIfPaiementWithPoints)
            {
                if (totalPointsCalculated > 0)
                {
                    totalPointsCalculated -= AmountPayWithPointsOriginal;
                    if (totalPointsCalculated < 0)
                    {
                        totalPointsCalculated = 0;
                    }
                }
            }

            PointsCalculated = OrderLine.ValueToPoints(totalPointsCalculated);
        }

        public bool CanHavePoints
        {
            get
            {
                if (SourceWeb && !Pos.Shared.Settings.Current.PointsGivenOnline)
                {
                    return false;
                }

                if (Customer == null)
                {
                    return Db.Groups.Get(Group.IdDefault)?.Stamp ?? false;
                }
                if (!Pos.Shared.Settings.Current.PointsIfAllGroupsGivePoints)
                {
                    return Customer.Groups.Any(g => g.Stamp);
                }

                return Customer.Groups.All(g => g.Stamp);
            }
        }

        private void CalculateShipping(IEnumerable<Promotion> validPromotion)
        {
            if (HasPreparationFee == false)
            {
                PreparationFee = 0m;
            }

            var shippingOptions = _CalculateShipping(validPromotion, this);
            var costOption = shippingOptions.GetCost(Delivery);

            // If NOT local, but Local is enable ...
            if (costOption == null && Delivery == DeliveryOption.ShippedByMail)
            {
                Delivery = DeliveryOption.PickupInStore;
                costOption = shippingOptions.GetCost(Delivery);
            }

            if (costOption == null && SourceWeb)
            {
                // When the screen just got loaded?
                 _shippingCost = 0;
                return;
            }

            // goods must be shipped (or invoice not sent yet ...)
            if (IsShipping)
            {
                // Si un envoi manuel ... offert ... 
                if (ShippingOverride != null)
                {
                    return;
                }
            }

            // impossible !
            if (SourceWeb)
            {
                if (costOption == null)
                {
                    // Send a alert to the admin ...
                    ExceptionLog.Log("Order {IdStr} do not have any shipping cost {Delivery}. {json}", new Exception("CalculateShipping"), IdStr, Delivery, Newtonsoft.Json.JsonConvert.SerializeObject(shippingOptions));
                }
            }

            if (costOption != null)
            {
                _shippingCost = costOption.ShippingBaseCost + costOption.ShippingExtraCost;
                PreparationFee = costOption.PreparationFee;

                // If a return !!
                if (SubTotalItem < 0)
                {
                    PreparationFee = -PreparationFee;   // Remboursement des frais :)
                }
                return;
            }

            // Error !!!
            _shippingCost = 0;
            PreparationFee = 0;
        }

        private DeliverCosts _CalculateShipping(IEnumerable<Promotion> validPromotion, InternetOrder order)
        {
            var re = new DeliverCosts();

            // For priority condition for free shippnig!
            var promoFreeShippingLower = validPromotion.OrderBy(p => p.ConditionTotal).FirstOrDefault();

            // Find the transport schedule valid for this customer (we take the most advantageous for the customer) ...
            var transportSchedule = new TransportSchedule();

            // Composite de conditiona client. Si le client n'est pas éligble, pas besoin d'exclure une ligne dont le prix n'est pas payé en utilisant ShippingCost = -1
            var subTotalItemThatGiveFreeShipping = order.SubTotalItemThatGiveFreeShipping;
            var disableTransportSchedule = order.Lines.All(l => l.Product != null && l.Product.ShippingCost == Product.ShippingFree);
            var shippingFree = false;
            if (TransportSchedule.All != null)
            {
                var allValid = TransportSchedule.All.Where(schedule =>
                    order.Lines.Any(l => (schedule.IdCategory == 0 || (l.Product?.IdCategoriesComplete.Contains(schedule.IdCategory) ?? false)))
                    && (schedule.IdGroup == 0 || (order.Customer?.IsPartOfGroup(schedule.IdGroup) ?? false)));

                // Validate if there is any valid ...
                if (!allValid.Any())
                {
                    allValid = TransportSchedule.All.Where(schedule => schedule.Id == 1);
                }
                transportSchedule = TransportSchedule.Merge(allValid, order.GetEffectiveShippingAddress());

                if (transportSchedule.CanShippedLocal == false && transportSchedule.ShippedCanBe == false && transportSchedule.CanShippedLocal == false)
                {
                    // Default case ... 
                    if (allValid.Count() > 1)
                    {
                        transportSchedule = Util.Clone(allValid.Last());
                    }
                }
                shippingFree = TransportSchedule.All.Any(s => s.ShippedCanBe);
            }
            else
            {
                // Global Error
                ExceptionLog.Log($"No transport schedule found for order #{order.Id}. ", new Exception());

                // Default case ... 
                transportSchedule = new TransportSchedule() { InStoreCanBePickup = true };   // Cas défaut
            }

            if (promoFreeShippingLower != null)
            {
                transportSchedule.ShippedFree = Math.Min(promoFreeShippingLower.ConditionTotal, transportSchedule.ShippedFree);
                transportSchedule.ShippedLocalFree = Math.Min(promoFreeShippingLower.ConditionTotal, transportSchedule.ShippedLocalFree);
            }

            if (transportSchedule.InStoreCanBePickup)
            {
                var c = new DeliverCost();
                if (disableTransportSchedule == false)
                {
                    SetPreprationFree(c, subTotalItemThatGiveFreeShipping, transportSchedule.InStoreFee, transportSchedule.InStoreFree);
                }
                re.Options[DeliveryOption.PickupInStore] = c;
            }

            if (transportSchedule.DropLocationsCanBePickup && Pos.Shared.Settings.Current.DropLocations != null && Pos.Shared.Settings.Current.DropLocations.Length > 0)
            {
                var c = new DeliverCost();
                if (disableTransportSchedule == false)
                {
                    SetPreprationFree(c, subTotalItemThatGiveFreeShipping, transportSchedule.DropLocationsFee, transportSchedule.DropLocationsFree);
                }
                re.Options[DeliveryOption.DropLocations] = c;
            }

            if (transportSchedule.CanShippedLocal && order.CanBeShipped && DatabaseInterface.StoresThatCanDelivery(order, DeliveryOption.Local).Any())
            {
                var c = new DeliverCost();
                if (disableTransportSchedule == false)
                {
                    SetPreprationFree(c, subTotalItemThatGiveFreeShipping, transportSchedule.ShippedLocalPreparationFee, transportSchedule.ShippedLocalPreparationFree);
                    if (transportSchedule.ShippedLocalFee > 0)
                    {
                        if (subTotalItemThatGiveFreeShipping < transportSchedule.ShippedLocalFree || transportSchedule.ShippedLocalFree == 0)
                        {
                            c.ShippingBaseCost = transportSchedule.ShippedLocalFee;
                            c.ShippingBaseCostFreeAt = transportSchedule.ShippedLocalFree;
                        }
                    }
                    if (!shippingFree)
                    {
                        AddShippingExtraCost(c, order);
                    }
                }
                re.Options[DeliveryOption.Local] = c;
            }

            if (transportSchedule.ShippedCanBe && order.CanBeShipped)
            {
                if (DatabaseInterface.StoreOnlineThatShip(null).Any(s => s.ShipByMail))
                {
                    var c = new DeliverCost();
                    if (disableTransportSchedule == false)
                    {
                        SetPreprationFree(c, subTotalItemThatGiveFreeShipping, transportSchedule.ShippedPreparationFee, transportSchedule.ShippedPreparationFree);
                        if (transportSchedule.ShippedFee > 0)
                        {
                            if (subTotalItemThatGiveFreeShipping < transportSchedule.ShippedFree || transportSchedule.ShippedFree == 0)
                            {
                                c.ShippingBaseCost = transportSchedule.ShippedFee;

                                // Percentage cost is allowed
                                if (transportSchedule.ShippedFeePercentage > 0)
                                {
                                    c.ShippingBaseCost += Math.Round(subTotalItemThatGiveFreeShipping * 1 / 100 * transportSchedule.ShippedFeePercentage, 2);
                                }
                            }
                        }

                        c.ShippingBaseCostFreeAt = transportSchedule.ShippedFree;
                        c.ToBeConfirmed = transportSchedule.ShippedFeeToBeConfirmed;

                        AddShippingExtraCost(c, order);
                    }

                    re.Options[DeliveryOption.ShippedByMail] = c;

                    // Carrier ... We should use TransportSchedule 
                    if (Pos.Shared.Settings.Current.CarrierSpecific)
                    {
                        var c2 = Util.Clone(c);
                        c2.ShippingBaseCostFreeAt = c2.ShippingBaseCost = c2.ShippingExtraCost = 0;
                        re.Options[DeliveryOption.Carrier] = c2;
                    }
                }
            }

            if (order.HasPreparationFee == false)
            {
                foreach (var deliveryOption in re.Options.Values)
                {
                    deliveryOption.PreparationFee = deliveryOption.PreparationFeeFreeAt = 0;
                }
            }

            re.Schedule = transportSchedule;
            return re;
        }

        private void AddShippingExtraCost(DeliverCost c, InternetOrder order)
        {
            c.ShippingExtraCost = Math.Round(order.Lines.Where(l => l.Product != null && l.Product.ShippingCost > 0).Sum(l => l.Product.ShippingCost * l.Quantity), 2);
        }

        private static void SetPreprationFree(DeliverCost c, decimal subTotalItemHaveShippingCost, decimal fee, decimal freeAt)
        {
            if (fee > 0)
            {
                if (subTotalItemHaveShippingCost < freeAt || freeAt == 0)
                {
                    c.PreparationFee = fee;
                    c.PreparationFeeFreeAt = freeAt;
                }
            }
        }

        #region Transaction & Reservation

        public Transaction ToTransaction()
        {
            var re = new Transaction
            {
                CostTotal = CostTotal,
                Payment = Payments,

                // Si des modifications ont été faites directement au panier
                ShippingCost = ShippingCost,
                PreparationFee = PreparationFee,

                GlobalDiscount = GlobalDiscount,

                AmountPayWithPoints = AmountPayWithPoints,
                Type = Type,
                Employee = AssignedTo
            };

            if (BilledBy != AssignedTo)
            {
                re.BilledBy = BilledBy;
            }

            // Optimize for business intelligence ...
            re.IsWeb = SourceWeb;
            re.Source = Source;

            // Little clean up
            if (Type == TransactionType.Sales)
            {
                CopySalesInformation(re);
            }

            re.AdjustementCategory = AdjustementCategory;

            re.DeliveryOption = Delivery;
            if (IsShipping)
            {
                re.Ext.ShippingAddress = GetEffectiveShippingAddress();
                re.Ext.HasShippingAddress = true;
            }

            re.Ext.DropLocation = DropLocation;
            re.Ext.Signature = this.SignaturePayment;
            re.Ext.Score = Score;
            re.Ext.NbItems = NbItems;

            re.Ext.SecurityDepositSold = Lines.FirstOrDefault(l => l.Product.Code == "DepotSecurite")?.SubTotal ?? 0;
            if (re.Ext.SecurityDepositSold > 0)
            {
                SecurityDepositMade = 0;
            }

            if (SecurityDepositMade != 0)
            {
                re.Ext.SecurityDepositUsed = SecurityDepositMade;
            }

            foreach (var line in Lines)
            {
                if (line.GiftsToActivate != null && line.GiftsToActivate.Count > 0)
                {
                    if (re.Payment.GiftToActivate == null)
                    {
                        re.Payment.GiftToActivate = new List<GiftCardInfo>();
                    }
                    foreach (var gift in line.GiftsToActivate)
                    {
                        re.Payment.GiftToActivate.Add(gift);
                        gift.From = line.Specifications?.GetValueOrDefault(Settings.GetAsInt("GiftIdSpecificationFrom"));
                        gift.To = line.Specifications?.GetValueOrDefault(Settings.GetAsInt("GiftIdSpecificationTo"));
                        gift.Message = line.Specifications?.GetValueOrDefault(Settings.GetAsInt("GiftIdSpecificationMessage"));
                    }
                }
            }

            re.IdInternetOrder = Id;
            re.IdCommit = Guid.NewGuid();

            // On est dans le mode courrier. Forcer le magasin actif au magasin par défaut ...
            if (Type == TransactionType.Transfer)
            {
                re.IdStore = IdStore;
            }

            re.IdStoreTransferTo = IdStoreTransferTo;

            re.IdCustomer = IdCustomer;

            re.Notes = Notes;
            if (re.Notes != null && re.Notes.Length > 400)
            {
                re.Notes = re.Notes.Substring(0, 400) + "... [voir réservation " + IdStr + " pour la suite de cette note]";
            }

            re.IdReferrer = IdReferrer;

            // Information: Conserver aussi le IdReferrer du client
            if (re.IdReferrer == 0 && Customer != null)
            {
                re.IdReferrer = Customer.IdReferrer;
            }

            re.VirtualInvoice = VirtualInvoice;

            if (Type == TransactionType.ReStock || Type == TransactionType.SupplierOrder)
            {
                // Assigné le magasin de la commande aux produits commandés ou pré-commandés
                re.IdStore = IdStore;
            }

            var tls = new List<TransactionLine>(Lines.Count);
            var tax = Tax;

            re.DebugSettingPointsEnable = Pos.Shared.Settings.Current.EnablePoints;
            re.DebugSettingPointsNotGivenIfPaiementWithPoints = Pos.Shared.Settings.Current.PointsNotGivenIfPaiementWithPoints;

            re.DebugNbPointsCalculated = (int)PointsCalculated;
            re.DebugCanHavePoint = CanHavePoints;

            var AtLeastOneLineHaveAnEmployee = Lines.Any(l => !string.IsNullOrEmpty(l.Employee));

            var lang = Lang;
            foreach (var line in Lines)
            {
                if (line.Quantity != 0)
                {
                    var lineT = new TransactionLine();
                    lineT.IdProduct = line.Product.Id;
                    lineT.ProductCode = line.Product.Code;
                    lineT.Employee = line.Employee;

                    if (AtLeastOneLineHaveAnEmployee && string.IsNullOrEmpty(lineT.Employee))
                    {
                        lineT.Employee = re.Employee;
                    }


                    if (Type == TransactionType.ReStock)
                    {
                        lineT.Qty = -line.Quantity;
                    }
                    else
                    {
                        lineT.Qty = line.Quantity;
                    }

                    lineT.Desc = line.GetTitle(lang);
                    if (!string.IsNullOrWhiteSpace(line.Line2))
                    {
                        lineT.Desc += "\r\n" + line.Line2;
                    }
                    var specifications = ProductSpecification.SpecificationsToString(line.Specifications, Db.Specifications);
                    if (specifications != null)
                    {
                        lineT.Desc += " (" + string.Join(", ", specifications) + ")";
                    }

                    lineT.UnitPrice= line.UnitPrice; // Toujours un prix positif. La réduction est dans la ligne plus bas ...                

                    lineT.Tax1 = line.Tax1(tax, this);
                    lineT.Tax2 = line.Tax2(tax, this);
                    lineT.Discount = line.Discount;

                    if (lineT.Discount < 0 && line.Quantity > 0)
                    {
                        // Vous ne pouvez pas avoir une remise négative.
                        lineT.UnitPrice += (-lineT.Discount / lineT.Qty);
                        lineT.Discount = 0;
                    }

                    lineT.TaxCode = line.Product.TaxCode;
                    lineT.PromotionalCodeUsed = line.PromotionalCodeUsed;
                    if (line.PromotionActive != null)
                    {
                        lineT.IdPromotion = line.PromotionActive.Id;
                        if (line.PromotionActive.PrintInvoice)
                        {
                            if (re.Ext.Promotions == null)
                            {
                                re.Ext.Promotions = new Dictionary<int, string>();
                            }
                            re.Ext.Promotions[lineT.IdPromotion] = Pos.Shared.Util.HtmlToString(line.PromotionActive.DescriptionPrint, int.MaxValue);
                        }
                    }

                    lineT.IdCustomerWishlist = line.IdCustomerWishlist;
                    lineT.PointMultiplier = line.StampMultiplierEffective;

                    tls.Add(lineT);
                }
            }

            re.Lines = tls;

            re.ShipSticker = IsShippedByMail && re.Lines.Where(l => l.Product?.IsTangible != false).Any(l => l.Qty > 0);

            if (AtLeastOneLineHaveAnEmployee)
            {
                re.CalculateEmployeeMixedUpValue();
            }

            re.Ext.PromoCodes = PromoCodes;
            return re;
        }

        private void CopySalesInformation(Transaction t)
        {
            t.TaxCode = TaxCode;
            t.Tax1 = Tax1;
            t.Tax2 = Tax2;
            t.Total = Total;


            var s = Pos.Shared.Settings.Current;

            // Points in sale transaction
            t.Stamps = PointsGranted;

            // Points in refund (return) transactions
            if (Customer != null && s.EnablePoints)
            {
                t.StampsUsed = (int)((Util.SafeDivision(AmountPayWithPointsOriginal, s.StampExchangeValue)) * s.StampExchangeNb);
            }
        }
        #endregion

        #endregion

        #region Linq
        public static readonly InternetOrder AnonymousInStoreOrder = new InternetOrder { SourceWeb = false };
        public static readonly InternetOrder AnonymousInternetOrder = new InternetOrder { SourceWeb = true };

        public byte[] Serialized()
        {
            var stream = new MemoryStream();
            Serializer.Serialize(stream, this);
            return stream.ToArray();
        }

        public static InternetOrder Deserialize(byte[] data)
        {
            var orderLocal = Serializer.Deserialize<InternetOrder>(new MemoryStream(data));
            if (orderLocal.Lines == null)
            {
                orderLocal.Lines = new List<OrderLine>();
            }

            return orderLocal;
        }

        public Address GetEffectiveShippingAddress()
        {
            if (HasShippingAddress == true)
            {
                return GetShippingAddress();
            }

            return GetBillingAddress();
        }

        public Address GetShippingAddress()
        {
            if (ShippingAddress == null)
            {
                if (Customer != null)
                {
                    this.ShippingAddress = Util.Clone(Customer.GetShippingAddress() ?? Customer.GetBillingAddress());
                }
                else
                {
                    // Will return the passed shipping address ? 
                    this.ShippingAddress = Util.Clone(this.GetBillingAddress());
                }
            }

            return ShippingAddress;
        }

        public Address GetBillingAddress()
        {
            var customer = Customer;
            if (customer != null)
            {
                return customer.GetBillingAddress();
            }

            if (BillingAddress == null || BillingAddress.IsEmpty)
            {
                BillingAddress = new Address();
            }

            return BillingAddress;
        }

        public string ComputeSignatureHash()
        {
            var snapshot = new ReservationSnapshot();
            snapshot.IdCustomer = IdCustomer;
            snapshot.ShippingCost = ShippingCost;
            {
                foreach (var line in Lines)
                {
                    snapshot.Lines.Add(new ReservationSnapshot.Line
                    {
                        Qty = line.Quantity,
                        UnitPrice = line.UnitPrice,
                        Discount = line.Discount,
                        Title = line.Title
                    });
                }
            }

            return UtilCrypto.ComputeMd5(JsonConvert.SerializeObject(snapshot));
        }

        private class ReservationSnapshot
        {
            public readonly List<Line> Lines = new List<Line>();
            public decimal ShippingCost;
            public int IdCustomer;


            public class Line
            {
                public decimal Qty;
                public decimal UnitPrice;
                public decimal Discount;
                public string Title;
            }
        }

        public string ComputePass()
        {
            return UtilCrypto.ComputeMd5WithSalt(IdStr).Substring(0, 8);
        }

        /// <summary>
        /// Gross amount ...
        /// </summary>
        /// <returns></returns>
        public decimal GetTax1()
        {
            var amount = 0m;
            var tax = DatabaseInterface.GetTaxe(TaxCode);
            if (tax == null)
            {
                return 0;
            }

            foreach (var line in Lines)
            {
                amount += line.Tax1(tax, this);
            }

            amount -= tax.Tax1For(GlobalDiscount);

            amount += tax.Tax1For(ShippingCost);
            amount += tax.Tax1For(PreparationFee);

            return Pos.Shared.Tax.RoundForTax(amount);
        }

        public decimal GetTax2()
        {
            var amount = 0m;
            var tax = DatabaseInterface.GetTaxe(TaxCode);
            if (tax == null)
            {
                return 0;
            }

            foreach (var line in Lines)
            {
                amount += line.Tax2(tax, this);
            }

            amount -= tax.Tax2For(GlobalDiscount);
            amount += tax.Tax2For(ShippingCost);
            amount += tax.Tax2For(PreparationFee);

            return Pos.Shared.Tax.RoundForTax(amount);
        }


        private void AdjustAmountWithPointsAndTaxes()
        {
            AmountPayWithPoints = AmountPayWithPointsOriginal;
            if (AmountPayWithPointsOriginal != 0)
            {
                // Adjust for tax
                if (Pos.Shared.Settings.Current.PointRebateIncludedTx)
                {
                    AmountPayWithPoints = this.Tax.ReverseAmount(AmountPayWithPointsOriginal);
                    var tax1 = this.Tax.Tax1For(AmountPayWithPoints);
                    var tax2 = this.Tax.Tax2For(AmountPayWithPoints);

                    if (_tax1 < tax1)
                    {
                        AmountPayWithPoints += tax1;
                    }

                    if (_tax2 < tax2)
                    {
                        AmountPayWithPoints += tax2;

                    }
                }

                // Remove tax on amount in sale with points 
                var pointsRebatTax1 = this.Tax.Tax1For(AmountPayWithPoints);
                if ((_tax1 > 0 && _tax1 >= pointsRebatTax1) ||
                    (_tax1 < 0 && _tax1 <= pointsRebatTax1))
                {
                    _tax1 -= pointsRebatTax1;
                }

                var pointsRebatTax2 = this.Tax.Tax2For(AmountPayWithPoints);
                if ((_tax2 > 0 && _tax2 >= pointsRebatTax2) ||
                    (_tax2 < 0 && _tax2 <= pointsRebatTax2))
                {
                    _tax2 -= pointsRebatTax2;
                }
            }
        }

        public DeliveryInfo GetDeliveryInfo()
        {
            var deliveryInfo = new DeliveryInfo();
            deliveryInfo.DeliveryOption = Delivery;
            switch (Delivery)
            {
                case DeliveryOption.DropLocations:
                    deliveryInfo.Text = Translation.GetText("DropLocation") + " " + DropLocation;
                    break;

                case DeliveryOption.PickupInStore:
                    deliveryInfo.Text = Translation.GetText("PickupInStore");
                    break;

                case DeliveryOption.Carrier: deliveryInfo.Text = Translation.GetText("Carrier"); break;
                case DeliveryOption.Local: deliveryInfo.Text = Translation.GetText("CartLocalDelivery"); break;
                case DeliveryOption.ShippedByMail: deliveryInfo.Text = Translation.GetText("ShipByMail"); break;
            }
            deliveryInfo.PickupNip = PickupNip;
            return deliveryInfo;
        }

        public HashSet<int> GetIdGroups()
        {
            return Customer?.IdGroups;
        }

        public Customer Customer => Db.Customers.Get(IdCustomer);

        public Oblelor.Store Store => Db.Stores.Get(IdStore);

        public static string OutOfStockText
        {
            get
            {
                if (Pos.Shared.Settings.Current.PreventAddToCartIfOutOfStock)
                {
                    return Translation.GetText("CartNotInStockCannotBeAdded");
                }
                return Translation.GetText("CartNotInStock");
            }
        }
        #endregion

        #region Base de donnée
        public static InternetOrder Select(int id)
        {
            if (id <= 0)
            {
                return null;
            }


            try
            {

                using (var cn = WebSite.Sql.GetConnection())
                using (var cmd = new SqlCommand("select data, datecreated from InternetOrder (nolock) where id = @pId", cn))
                {
                    cmd.Parameters.Add("@pId", SqlDbType.Int).Value = id;

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            var order = Deserialize((byte[])reader[0]);
                            order.Id = id;
                            order.DateCreated = WebSite.Sql.DbNullToDateTime(reader[1]);

                            if (order.Status == InternetOrderStatus.Initial)
                            {
                                // S'il y a des produits non-existants ...
                                order.Lines?.RemoveAll(l => l.Quantity <= 0 || l.Product == null);

                                if (order.IdStore != 0)
                                {
                                    if (DatabaseInterface.ActiveStoresOnline.All(s => s.Id != order.IdStore))
                                    {
                                        order.IdStore = 0;
                                    }
                                }
                            }

                            if (order.SecurityDepositMade > 0)
                            {
                                // S'il y a des produits non-existants ...
                                order.Lines?.RemoveAll(l => l.Quantity == 1 && (l.Product?.Code == "DepotSecurite"));
                            }

                            if (order.Status == InternetOrderStatus.Initial)
                            {
                                order.HasPreparationFee = true;
                                order.Recalculate();
                            }

                            return order;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionLog.Log("Error while loading InternetOrder #" + id, ex);
                return null;
            }

            return null;
        }

        public decimal TotalToPaid
        {
            get
            {
                var TotalToPaid = Total - SecurityDepositMade;

                if (GiftCards != null)
                {
                    TotalToPaid -= GiftCardsTotal;
                }

                if (Payments?.Stamps > 0)
                {
                    TotalToPaid -= ((decimal)Payments.Stamps.Value / _settingsWeb.StampExchangeNb) * _settingsWeb.StampExchangeValue;
                }

                return Math.Round(Math.Max(0, TotalToPaid), 2);
            }
        }

        private Settings _settingsWeb = Pos.Shared.Settings.Current;

        public decimal GiftCardsTotal
        {
            get
            {
                var giftCards = GiftCards;
                if (giftCards == null)
                {
                    return 0;
                }

                return giftCards.Sum(g => g.Amount);
            }
        }

        public bool HasToBePaid
        {
            get
            {
                return TotalToPaid != 0 && (IsShipping || Settings.RequiredPaymentIfNotShipping);
            }
        }

        public string SourceString
        {
            get
            {
                if (DatabaseInterface.IsMultipleStore)
                {
                    if (!IsShipping)
                    {
                        return DatabaseInterface.GetStoreName(IdStore);
                    }
                    return "Poste";
                }
                if (SourceWeb)
                {
                    return "Web";
                }
                return string.Empty;
            }
        }

        public string ShippingText
        {
            get
            {
                if (IsShipping)
                {
                    if (ShippingCostIfShipping == -1)
                    {
                        return Translation.GetText("CartToConfirm");
                    }
                }

                switch (Delivery)
                {
                    case DeliveryOption.PickupInStoreAllowed:
                    case DeliveryOption.PickupInStore:
                        if (DatabaseInterface.IsMultipleStore)
                        {
                            return Translation.GetText("PickupIn") + " " + DatabaseInterface.GetStoreName(IdStore);
                        }
                        return Translation.GetText("PickupInStore");

                    case DeliveryOption.DropLocations: return Translation.GetText("PickupIn") + " " + DropLocation;
                    case DeliveryOption.Carrier:
                    case DeliveryOption.Local:
                    case DeliveryOption.ShippedByMail: return GetShippingTextIfShipping(ShippingCost);

                    default: return Translation.GetText("PickupInStore");
                }
            }
        }

        private string GetShippingTextIfShipping(decimal shippingCost)
        {
            if (Delivery == DeliveryOption.Carrier)
            {
                return Translation.GetText("Carrier");
            }

            if (shippingCost == -1)
            {
                return Translation.GetText("CartToConfirm");
            }
            if (shippingCost == 0)
            {
                if (IsCustomerFromCanada)
                {
                    return Translation.GetText("GlobalFree");
                }
            }

            return shippingCost.ToString("c");
        }

        #region Méthode conservées

        public OrderLine AddItem(Product product, decimal quantity = 1m)
        {
            return AddProductInternal(product, quantity);
        }

        public void Recalculate()
        {
			if (Status == InternetOrderStatus.Cancelled)
			{
				return;
			}

			var now = DateClientSent != DateTime.MinValue ? DateClientSent.Date : DateTime.Today;
			AssignTaxCode();

            if (Delivery == DeliveryOption.PickupInStoreAllowed || Delivery == DeliveryOption.Undefined)
            {
                Delivery = DeliveryOption.ShippedByMail;
            }

            RemovePromotions();

            EnsurePointUsedForPaymentAreAvailable();


            RecalculateBase(Promotion.FilterByContext(Promotion.FindAll(), this, now));
            TotalLastKnown = Total;
        }

        private void EnsurePointUsedForPaymentAreAvailable()
        {
            if (AmountPayWithPoints == 0 || Customer == null)
            {
                return;
            }

            if (AmountPayWithPoints > 0)
            {
                var pointAvailable = Customer.Points;

                var settingsWeb = Pos.Shared.Settings.Current;
                var limit = settingsWeb.PointExchangeLimit;
                if (limit > 0)
                {
                    pointAvailable = Math.Min(limit, pointAvailable);
                }

                var amountPointMax = (Util.SafeDivision(pointAvailable, settingsWeb.StampExchangeNb)) * settingsWeb.StampExchangeValue;
                if (amountPointMax < AmountPayWithPoints)
                {
                    AmountPayWithPoints = AmountPayWithPointsOriginal = 0;
                }
            }
        }

        public void RemovePromotions()
        {
            foreach (var l in Lines)
            {
                l.RemovePromotion();
            }
        }

        public WebSite.UserMessage PromoCodeMessage { private get; set; }

        public string CartSummaryHtml
        {
            get
            {
                var settingsWeb = _settingsWeb;
                var sb = new StringBuilder();

                // Efface les produits qui ne sont pas visibles pour le client avant le calcul !
                Lines.RemoveAll(l => l.Product == null);

                sb.Append("<div id=cart>");

                if (UserMessage.HasMessage)
                {
                    sb.Append(UserMessage.Write());
                }

                // Unecessary spacing between Product Image and Title in the cart
                sb.Append($@"
<div class='cart-row cart-row-header'>
<div class=colImgAndProduct>{Translation.GetText("GlobalProduct")}</div>
<div class=colUnitPrice>{Translation.GetText("CartPrice")}</div>
<div class=colQty>{Translation.GetText("CartQuantity")}</div>
<div class=colTotal>Total</div>
<div class=colRemove></div>
</div>");

                foreach (var line in Lines)
                {
                    var product = line.Product;

                    // Ligne de produit ...
                    sb.Append("<div class='cart-row align-items-center'>");

                    // Colonne 1 ... image
                    sb.Append($"<div class=colImg>{product.GetLink(product.GetPictureHtml(55, 55))}</div>");

                    // Colonne 2 ... 
                    sb.Append("<div class=colProductAndPrice>");

                    // Titre
                    sb.Append($"<div class=colProduct>{product.GetLink(line.TitleOverride ?? product.GetTitleFull())}");

                    // Si l'article est subdivisé, afficher les sous-items
                    {
                        if (line.HasSubItems(this) && line.Product.SubItems != null)
                        {
                            foreach (var subitem in line.Product.SubItems)
                            {
                                var otherProduct = Product.Cache(subitem.Key);
                                sb.Append($"<div class=subitem>{otherProduct?.Title}</div>");
                            }
                        }
                    }

                    {
                        if (Settings.InvoicePrintProductCategory)
                        {
                            var rCategories = Db.Categories.Get(line.Product.IdCategoryDefault);
                            if (rCategories != null && rCategories.Active == true && rCategories.IsVisibleOnline == true)
                            {
                                sb.AppendFormat("<div class='cartExtraInfo note'>{0}</div>", line.Product.CategoryStr);
                            }
                        }
                    }

                    // Note à imprimer
                    {
                        var note = product.NotePrintWithCats;
                        if (!string.IsNullOrWhiteSpace(note))
                        {
                            sb.AppendFormat("<div class='cartExtraInfo note' style=\"color:black\">{0}</div>", note);
                        }
                    }

                    // Specifications
                    {
                        var specifications = ProductSpecification.SpecificationsToHtml(line.Specifications, Db.Specifications);
                        if (specifications != null)
                        {
                            foreach (var spe in specifications)
                            {
                                sb.AppendLine("<div class='cartExtraInfo specification' style=\"color:black\">" + spe + "</div>");
                            }
                        }
                    }

                    if (product.IsPreOrder)
                    {
                        sb.AppendFormat("<div class='cartExtraInfo preorder'>{0} ({1:D})</div>", Translation.GetText("PreOrder"), product.DateAvailableAt);
                    }
                    else if (product.IsSoonAvailable)
                    {
                        sb.AppendFormat("<div class='cartExtraInfo preorder'>{0}</div>", string.Format(Translation.GetText("CartReadyOn"), Util.ToString(product.AvailableAt)));
                    }
                    else if (product.Type == ProductType.InventoryProduct && product.InStockOrCanBeCreatedOnline(this) <= 0)
                    {
                        // Initialisé si le client j'aime ce produit ...
                        if (product.Status == ProductStatus.SpecialOrder)
                        {
                            sb.AppendFormat("<div class='cartExtraInfo specialorder'><img src=\"../images/pos/wait.png\" />{0}</div>", Translation.GetText("SpecialOrder"));
                        }
                        else
                        {
                            sb.AppendFormat("<div class='cartExtraInfo outofstock'><img src=\"../images/pos/wait.png\" />{0}</div>", OutOfStockText);
                        }
                    }
                    else if (product.Type == ProductType.InventoryProduct)
                    {
                        // Sinon, afficher le DelayMsg...
                        if (Delivery == DeliveryOption.PickupInStore || Delivery == DeliveryOption.Local)
                        {
                            if (settingsWeb.PickStoreEnable && settingsWeb.IdStore != 0 && settingsWeb.PickStoreCanOrderIfNotInSelectedStore)
                            {
                                if ((product.GetInventoryForStore(IdStore)?.InStock ?? 0) < line.Quantity)
                                {
                                    sb.AppendFormat("<div class='cartExtraInfo transfer-required'><img src=\"../images/pos/wait.png\" />{0}</div>", Translation.GetText("DelayTransferRequired"));
                                }
                            }
                        }
                    }

                    if (product.ShippingCost > 0)
                    {
                        sb.Append($"<div class='cartExtraInfo extrashipping'><img src=\"../images/pos/shipping.png\" />{string.Format(Translation.GetText("CartExtraShippingFees"), product.ShippingCost)}</div>");
                    }

                    if (line.NoFreeShipping)
                    {
                        sb.Append($"<div class='cartExtraInfo notcountingforshipping'><i class='fa fa-times-circle'></i> {Translation.GetText("CartNotCountingForFreeShipping")}</div>");
                    }

                    if (settingsWeb.EnablePoints && line.NoPoints)
                    {
                        sb.Append($"<div class='cartExtraInfo no points'><i class='fa fa-times-circle'></i> {Translation.GetText("CartNoPoints")}</div>");
                    }

                    if (product.ShippingCost == Product.ShippingFree)
                    {
                        sb.AppendFormat("<div class='cartExtraInfo freeshipping' id=CartFreeShipping><img src=\"../images/pos/freeshipping.png\" />{0}</div>", Translation.GetText("CartFreeShipping"));
                    }

                    if (product.CannotBeShipped)
                    {
                        sb.Append($"<div class='cartExtraInfo cannotbeshipped'><i class='fa fa-truck'></i> {Translation.GetText("CartNoShipping")}</div>");
                    }

                    // Si produit associé à une liste de cadeau ... afficher le nom de la personne associée au produit
                    if (line.IdCustomerWishlist != 0)
                    {
                        var customer = Db.Customers.Get(line.IdCustomerWishlist);
                        if (customer != null)
                        {
                            sb.AppendFormat("<div class='cartExtraInfo wishlist'><a href='POS_VoirListeCadeaux.aspx?code={1}'>pour {0}</a></div>", WebUtility.HtmlEncode(customer.FirstName), customer.WishListCode);
                        }
                    }

                    sb.Append("</div>"); // <div class=colProductAndPrice>
                    sb.Append("<div class=colUnitPrice>");
                    if (line.Discount != 0 && line.Quantity > 0)
                    {
                        var unitPriceWithDiscount = line.UnitPrice - (line.Discount / line.Quantity);
                        sb.Append($"<del>{line.UnitPrice:c}</del>");

                        if (line.PromotionActive != null)
                        {
                            var priceAdjusted = line.UnitPrice - unitPriceWithDiscount;

                            string discountStr;
                            if (line.PromotionActive.PromoNoTaxes)
                            {
                                discountStr = $"{priceAdjusted:c}";
                            }
                            else
                            {
                                discountStr = $"{Util.SafeDivision(priceAdjusted, line.UnitPrice):p0}";
                            }

                            sb.Append($" <i class=\"fa fa-info-circle\" data-toggle=\"popover\" data-original-title=\"{line.PromotionActive.DescriptionShort}\" data-content=\"{discountStr} - {Pos.Shared.Util.HtmlToText(line.PromotionActive.Description, int.MaxValue)?.Replace('"', '\'')}\"></i>");
                        }

                        sb.Append($"<br><span class=discount>{unitPriceWithDiscount:c}</span>");
                    }
                    else
                    {
                        sb.AppendFormat("{0:c}", line.UnitPrice);
                    }

                    if (line.HasSubItems(this))
                    {
                        foreach (var subitem in line.Product.SubItems)
                        {
                            sb.Append($"<div class=subitem>");
                            if (subitem.Value != 1)
                            {
                                sb.Append(Util.DecimalToString(subitem.Value, false) + " X ");
                            }

                            sb.Append(GetPriceOf(Product.Cache(subitem.Key)).ToString("c"));
                            sb.Append("</div>");
                        }
                    }

                    sb.Append("</div>");

                    sb.Append("</div>"); // <div class=colProductAndPrice>

                    sb.Append("<div class=colQty>");
                    sb.AppendFormat("<input type=number tag={1:N} value={0} previousvalue={0} class=quantitySummary />", line.Quantity, line.Tag);

                    sb.Append("</div>");

                    sb.Append($"<div class=colTotal>{line.GetSubTotalIncludingSubItems(this):C}</div>");
                    sb.Append($"<div class=colRemove><img class=\"removeFromCart remove-image\" src=\"../images/pos/delete.png\" tag={line.Tag} title=\"{Translation.GetText("Remove")}\" /></a></div>");

                    sb.Append("</div>");
                    sb.Append(Environment.NewLine);
                }

                // Calcul du transport sur le sous-total      

                var deliveryOptions = _CalculateShipping(Promotion.FilterByShipping(Promotion.FilterByContext(Promotion.FindAll(), this)), this);

                sb.Append("<div id=\"cart-footer\" class='cart-internal-row'>");

                var cost = deliveryOptions.GetCost(Delivery);

                sb.Append("<div class=\"cart-message\">");

                var subTotalItemThatGiveFreeShipping = SubTotalItemThatGiveFreeShipping;

                if (cost != null && cost.PreparationFee > 0)
                {
                    if (cost.PreparationFeeFreeAt != 0)
                    {
                        var msg = new WebSite.UserMessage(WebSite.MsgCategory.Warning, string.Format(Translation.GetText("SummaryFreePreparationFee"), cost.PreparationFeeFreeAt, subTotalItemThatGiveFreeShipping, cost.PreparationFeeFreeAt - subTotalItemThatGiveFreeShipping), Translation.GetText("PreparationFee"));
                        sb.AppendFormat("<div id=cartSummaryMsg>{0}</div>", msg.ToHtml());
                    }
                }

                if (IsShipping)
                {
                    if (Delivery != DeliveryOption.Carrier)
                    {
                        if (cost != null)
                        {
                            var free = cost.ShippingBaseCostFreeAt;

                            if (free > 0)
                            {
                                UserMessage msg = null;
                                string msgId = null;
                                // Affiche l'information sur le frais de transport
                                if (subTotalItemThatGiveFreeShipping >= free)
                                {
                                    msgId = "SummaryFreeShippingOk";
                                    msg = new WebSite.UserMessage(WebSite.MsgCategory.Success, string.Format(Translation.GetText(msgId), free, subTotalItemThatGiveFreeShipping), Translation.GetText("CartShipping"));
                                    if (ShippingCost > 0)
                                    {
                                        msgId = "SummaryFreeShippingExtra";
                                        msg.Text += string.Format(" " + Translation.GetText(msgId), ShippingCost);
                                        msg.Category = WebSite.MsgCategory.Info;
                                    }
                                }
                                else if (ShippingCostIfShipping > 0)
                                {
                                    if (subTotalItemThatGiveFreeShipping > free / 2)    // Calcul toujours le free
                                    {
                                        msgId = "SummaryFreeShippingCondition";
                                    }
                                    else
                                    {
                                        msgId = "SummaryFreeShippingMessage";
                                    }
                                    msg = new WebSite.UserMessage(WebSite.MsgCategory.Warning, string.Format(Translation.GetText(msgId), free, subTotalItemThatGiveFreeShipping, free - subTotalItemThatGiveFreeShipping), Translation.GetText("Shipping"));
                                }

                                if (msg != null)
                                {
                                    msg.MsgId = msgId;
                                    sb.AppendFormat("<div id=cartSummaryMsg>{0}</div>", msg.ToHtml());
                                }
                            }
                        }
                    }
                }

                {
                    // Afficher le contenu en $ canadien*** 
                    sb.AppendFormat(@"<div id=""price-cad"">" + Translation.GetText("PriceInCad") + "</div>");
                }

                if (PromoCodes != null && PromoCodes.Count > 0)
                {
                    sb.Append("<div id=divPromoCodes>");

                    for (int x = PromoCodes.Count - 1; x >= 0; x--)
                    {
                        var code = PromoCodes[x];
                        var availablePromo = Promotion.FindAll().FirstOrDefault(p => string.Equals(code, p.PromoCode, StringComparison.CurrentCultureIgnoreCase));
                        if (availablePromo != null)
                        {
                            var desc = availablePromo.PromoCode + " (" + availablePromo.Description + ")";
                            sb.Append("<div id=divPromoCodesActifs><img src=\"/images/pos/delete.png\" class=\"PromoCodeDelete remove-image\" tag=\"" + availablePromo.PromoCode + "\" />" + desc + "</div>");
                        }
                        else
                        {
                            PromoCodes.RemoveAt(x);
                        }
                    }

                    sb.Append("</div>");
                }

                // On peut ajouter ... On efface le Flag !
                sb.AppendFormat(
                    @"<div id='div-add-promo-code' class='input-group'> 
<input type=text id=txtPromoCode class='form-control' placeholder='{0}'>
<button class='btn btn-default' id=cmdAddPromoCode type='button'><i class=""fa fa-caret-right""></i></button>
</div>", Translation.GetText("PromotionCode"));


                if (PromoCodeMessage != null)
                {
                    sb.Append(PromoCodeMessage.ToHtml());
                    PromoCodeMessage = null;
                }


                sb.Append("</div>");

                // TOTAL
                sb.Append("<div class=\"cartSummary cartTotal\">");

                // Possibilité d'utiliser ses points sur le site web
                if (settingsWeb.PointsCanBeUseOnline)
                {
                    var c = Customer;

                    if (SubTotalItem < 0)
                    {
                        AmountPayWithPointsOriginal = 0;
                        AmountPayWithPoints = 0;
                    }

                    var subTotalItem = SubTotalItem + AmountPayWithPoints;

                    var limit = settingsWeb.PointExchangeLimit;

                    if (settingsWeb.PointsCanBeUseOnline && c != null && c.Points >= settingsWeb.StampExchangeNb && settingsWeb.EnablePoints && subTotalItem >= settingsWeb.StampExchangeValue)
                    {
                        var lstPoint = new DropDownList
                        {
                            ID = "lstPoints",
                            ClientIDMode = System.Web.UI.ClientIDMode.Static
                        };

                        var nb = 0;
                        do
                        {
                            if (subTotalItem < settingsWeb.StampExchangeValue * nb)
                            {
                                break;
                            }

                            var nbPoints = nb * settingsWeb.StampExchangeNb;
                            if (limit != 0 && nbPoints > limit)
                            {
                                break;
                            }

                            var amount = settingsWeb.StampExchangeValue * nb;

                            lstPoint.Items.Add(new ListItem(string.Format("{0:c} ({1}/{2})", amount, nbPoints, c.Points), nbPoints.ToString()) { Selected = AmountPayWithPointsOriginal == amount });
                            nb++;
                        } while (nb <= 100 && nb * settingsWeb.StampExchangeNb <= c.Points);


                        sb.Append("<div id=rowSummaryPoint class='cart-internal-row'><div>" + Translation.GetText("PointsAvailable") + "</div><div>");
                        using (var sw = new StringWriter(sb))
                        {
                            using (var output = new HtmlTextWriter(sw))
                            {
                                lstPoint.RenderControl(output);
                            }
                        }

                        sb.Append("</div></div>");
                    }
                }

                sb.Append($"<div id=rowSummarySubtotal class=\"cart-row bold\"><div>{Translation.GetText("CartSubTotal")}</div><div>{SubTotalItem:c}</div></div>");

                {
                    // Point
                    if (settingsWeb.EnablePoints)
                    {

                        if (IdCustomer == 0 || (Customer != null && Customer.Groups.All(g => g.Stamp)))
                        {
                            sb.Append($"<div class=\"cart-row\"><div>{Translation.GetText("CartStamps")}:</div><div>{PointsCalculated}</div></div>");
                        }
                    }
                }

                // Preparation fee
                if (cost != null && cost.PreparationFee > 0)
                {
                    sb.Append($"<div class=\"cart-row\"><div>{Translation.GetText("PreparationFee")}:</div><div>{cost.PreparationFee:c}</div></div>");
                }

                if (deliveryOptions.Options != null)
                {
                    if (deliveryOptions.Options.TryGetValue(DeliveryOption.ShippedByMail, out var deliverCost))
                    {
                        sb.Append("<div id=rowSummaryShip class=\"cart-internal-row\">");
                        sb.Append($"<div><input type=radio id=radSummaryShip name=radSummaryShippingOption {(Delivery == DeliveryOption.ShippedByMail ? "checked" : null)}>");
                        sb.Append($"<label for=radSummaryShip>{Translation.GetText("CartShipping")}</label></div>");
                        sb.Append($"<div>");
                        {
                            if (deliverCost.ToBeConfirmed)
                            {
                                sb.Append(Translation.GetText("CartToConfirm"));
                            }
                            else
                            {
                                sb.Append(RenderShippingCost(deliverCost.ShippingBaseCost + deliverCost.ShippingExtraCost));
                            }
                        }
                        sb.Append($"</div>");
                        sb.Append($"</div>");
                    }

                    if (deliveryOptions.Options.TryGetValue(DeliveryOption.Carrier, out deliverCost))
                    {
                        sb.Append("<div id=rowSummaryCarrier class=\"cart-internal-row\">");
                        sb.Append($"<div><input type=radio id=radSummaryCarrier name=radSummaryShippingOption {(Delivery == DeliveryOption.Carrier ? "checked" : null)}>");
                        sb.Append($"<label for=radSummaryCarrier>{Translation.GetText("Carrier")}</label></div>");
                        sb.Append($"<div>{RenderShippingCost(deliverCost.ShippingBaseCost + deliverCost.ShippingExtraCost)}</div>");
                        sb.Append("</div>");
                        if (Delivery == DeliveryOption.Carrier)
                        {
                            sb.Append($"<div id=rowSummaryCarrierInfo class=\"cart-internal-row\"><div><input id=txtCarrierName placeholder=\"Nom transporteur\" value=\"{Carrier}\"></div><div><input id=txtCarrierClientId placeholder=\"No client\" value=\"{CarrierClientId}\"></div></div>");
                        }
                    }

                    if (deliveryOptions.Options.TryGetValue(DeliveryOption.PickupInStore, out deliverCost))
                    {
                        sb.Append("<div id=rowSummaryPickup class=\"cart-internal-row\">");
                        sb.Append($"<div><input type=radio id=radSummaryPickup name=radSummaryShippingOption {(Delivery == DeliveryOption.PickupInStore ? "checked" : null)}>");
                        sb.Append($"<label for=radSummaryPickup>{Translation.GetText("PickupInStore")}</label>");

                        var modePaiementSupplementaireBilingual = Bilingual.FromJson(settingsWeb.GetPrivate("InStorePickupInfo", null));
                        if (!modePaiementSupplementaireBilingual.IsEmpty)
                        {
                            sb.Append($"<i class=\"fa fa-info-circle\" title=\"{Translation.GetText("PickupInStore")}\" data-toggle=\"popover\" title=\"{modePaiementSupplementaireBilingual.Text}\" data-content=\"{modePaiementSupplementaireBilingual.Text}\"></i>");
                        }
                        sb.Append("</div>");

                        sb.Append($"<div>{RenderShippingCost(deliverCost.ShippingBaseCost + deliverCost.ShippingExtraCost)}</div>");
                        var stores = DatabaseInterface.StoresThatCanDelivery(this, DeliveryOption.PickupInStore).ToArray();
                        if (Delivery == DeliveryOption.PickupInStore)
                        {
                            sb.Append(RenderStoreSelection("lstSummaryShippingStore", stores));
                        }
                        sb.Append("</div>");
                    }

                    if (deliveryOptions.Options.TryGetValue(DeliveryOption.DropLocations, out deliverCost))
                    {
                        sb.Append("<div id=rowSummaryDropLocation class=\"cart-internal-row\">");
                        sb.Append($"<div><input type=radio id=radSummaryDropLocation name=radSummaryShippingOption {(Delivery == DeliveryOption.DropLocations ? "checked" : null)}>");
                        sb.Append($"<label for=radSummaryDropLocation>{Translation.GetText("DropLocation")}</label>");
                        var modePaiementSupplementaireBilingual = Bilingual.FromJson(settingsWeb.GetPrivate("DropLocationInfo", null));
                        if (!modePaiementSupplementaireBilingual.IsEmpty)
                        {
                            sb.Append($"<i class=\"fa fa-info-circle\" title=\"{Translation.GetText("DropLocation")}\" data-toggle=\"popover\" title=\"{modePaiementSupplementaireBilingual.Text}\" data-content=\"{modePaiementSupplementaireBilingual.Text}\"></i>");
                        }
                        sb.Append("</div>");

                        sb.Append($"<div>{RenderShippingCost(deliverCost.ShippingBaseCost + deliverCost.ShippingExtraCost)}</div>");
                        if (Delivery == DeliveryOption.DropLocations)
                        {
                            sb.Append("<div class=\"second-row\">");
                            var htmlSelect = new HtmlSelect();
                            htmlSelect.ID = "lstSummaryShippingDropLocation";
                            htmlSelect.ClientIDMode = System.Web.UI.ClientIDMode.Static;

                            if (settingsWeb.DropLocations != null)
                            {
                                foreach (var location in settingsWeb.DropLocations)
                                {
                                    htmlSelect.Items.Add(new ListItem(location) { Selected = location == DropLocation });
                                }
                            }

                            using (var sw = new StringWriter(sb))
                            {
                                using (var output = new HtmlTextWriter(sw))
                                {
                                    htmlSelect.RenderControl(output);
                                }
                            }
                            sb.Append("</div>");
                        }
                        sb.Append("</div>");
                    }

                    if (deliveryOptions.Options.TryGetValue(DeliveryOption.Local, out deliverCost))
                    {
                        sb.Append("<div id=rowSummaryLocal class=\"cart-internal-row\">");
                        sb.Append($"<div><input type=radio id=radSummaryLocal name=radSummaryShippingOption {(Delivery == DeliveryOption.Local ? "checked" : null)}>");
                        sb.Append($"<label for=radSummaryLocal>{Translation.GetText("CartLocalDelivery")}</label>");
                        var modePaiementSupplementaireBilingual = Bilingual.FromJson(settingsWeb.GetPrivate("ShippingLocalDef", null));
                        sb.Append($"<i class=\"fa fa-info-circle\" title=\"{Translation.GetText("CartLocalDelivery")}\" data-toggle=\"popover\" title=\"{modePaiementSupplementaireBilingual.Text}\" data-content=\"{modePaiementSupplementaireBilingual.Text}\"></i></div>");
                        sb.Append($"<div>{RenderShippingCost(deliverCost.ShippingBaseCost + deliverCost.ShippingExtraCost)}</div>");

                        var stores = DatabaseInterface.StoresThatCanDelivery(this, DeliveryOption.Local).ToArray();
                        if (Delivery == DeliveryOption.Local)
                        {
                            sb.Append(RenderStoreSelection("lstStoreLocalShipping", stores));
                        }
                        sb.Append("</div>");
                    }
                }

                // Sous total avec transport (cells to be used in mobile ...)
                sb.Append($"<div class=\"bold rowSubTotalWithShipping cart-row\"><div>Total</div><div>{SubTotal:c}</div></div>");

                var tx = Pos.Shared.Tax.Cache(TaxCode);
                if (tx.Tax1 > 0)
                {
                    sb.AppendFormat("<div class=\"rowTax cart-internal-row\"><div>{2} ({1:0.#####}%)</div><div>{0:c}</div></div>", Tax1, tx.Tax1, Translation.GetText("Tax1"));
                }

                if (tx.Tax2 > 0)
                {
                    sb.AppendFormat("<div class=\"rowTax cart-internal-row\"><div>{2} ({1:0.#####}%)</div><div>{0:c}</div></div>", Tax2, tx.Tax2, Translation.GetText("Tax2"));
                }

                sb.AppendFormat("<div id=rowTotal class=\"bold rowTotal cart-row\"><div>Total</div><div>{0:c}</div></div>", Total);

                // If gift cards 
                if (GiftCards != null && GiftCards.Any())
                {
                    decimal toPaid = TotalToPaid;

                    sb.AppendFormat("<div class=\"cart-internal-row\"><div>{0}:</div><div>{1:c}</div></div>", Translation.GetText("GiftCard"), Total - toPaid);
                    sb.AppendFormat("<div class=\"bold rowTotal cart-internal-row\"><div>{0}:</div><div>{1:c}</div></div>", Translation.GetText("CartTotalToPay"), toPaid);
                }
                sb.Append("</div>");
                // END TOTAL
                sb.Append(@"</div></div>");

                return sb.ToString();
            }
        }

        private string RenderStoreSelection(string idctrl, Oblelor.Store[] stores)
        {
            StringBuilder sb = new StringBuilder();
            if (stores.Length != 1)
            {
                sb.Append("<div class=\"second-row\">");
                var htmlSelect = new HtmlSelect();
                htmlSelect.ID = idctrl;
                htmlSelect.ClientIDMode = System.Web.UI.ClientIDMode.Static;
                if (IdStore != 0)
                {
                    if (stores.All(s => s.Id != IdStore))
                    {
                        IdStore = 0;
                    }
                }

                if (IdStore == 0)
                {
                    if (stores.Length > 1)
                    {
                        htmlSelect.Items.Add(new ListItem(Translation.GetText("Select") + "...", string.Empty));
                    }
                    else
                    {
                        htmlSelect.Items.Add(new ListItem(Translation.GetText("OptionNotAvailable"), string.Empty));
                    }
                }

                foreach (var store in stores)
                {
                    htmlSelect.Items.Add(new ListItem(store.Name, store.Id.ToString()) { Selected = store.Id == IdStore });
                }

                htmlSelect.Disabled = IdStore != 0 && _settingsWeb.PickStoreEnable && !_settingsWeb.PickStoreCanViewAllStore;
                using (var sw = new StringWriter(sb))
                {
                    using (var output = new HtmlTextWriter(sw))
                    {
                        htmlSelect.RenderControl(output);
                    }
                }
                sb.Append("</div>");
            }
            return sb.ToString();
        }

        private static string RenderShippingCost(decimal cost)
        {
            if (cost == 0)
            {
                return Translation.GetText("GlobalFree");
            }

            return Util.AmountToCurrency(cost, false, false);
        }
        #endregion

        #region Fonction de saugvegarde (client and website)
        /// <summary>
        /// </summary>
        /// <param name="recalculate">Do not recalculate when we know that nothing has changed</param>
        /// <param name="broadcast">Advice clierants</param>
        /// <param name="cnTransaction">Partage the same connection or deadlock occurs between each sql session</param>
        /// <param name="trans"></param>
        public void Save(string reason, bool recalculate = true, bool broadcast = true, SqlConnection cnTransaction = null, SqlTransaction trans = null)
        {
            lock (this)
            {
                if (recalculate)
                {
                    Recalculate();
                }

                if (Status != InternetOrderStatus.Initial)
                {
                    // Si le magasin n'est pas initialisé ... assigné le magasin par défaut
                    if (IdStore == 0)
                    {
                        IdStore = _settingsWeb.IdStoreDefault;
                    }
                }



                DateModified = DateTime.Now;
                if (DateCreated == DateTime.MinValue)
                {
                    DateCreated = DateModified;
                }

                // Reset date ready if needed ...
                {
                    if (Lines.All(l => l.Reserved))
                    {
                        if (DateReady == DateTime.MinValue)
                        {
                            DateReady = DateTime.Now;
                        }
                    }
                    else
                    {
                        DateReady = DateTime.MinValue;
                    }
                }

                EnsureAllMessagesOrNotesHaveTag();

                {
                    // Backup first ... Just in case the site crash
                    if (IdCustomer != 0)
                    {
                        SaveToDisk(reason);
                    }
                }

                var cn = cnTransaction;
                if (cnTransaction == null)
                {
                    cn = WebSite.Sql.GetConnection();
                }

                try
                {
                    if (Id == 0)
                    {
                        var cnb = new SqlCommand("select top 1 guid from internetorder (nolock) where guid = @pGuid", cn);
                        cnb.Transaction = trans;
                        cnb.Parameters.Add("@pGuid", SqlDbType.UniqueIdentifier).Value = IdTemporary;

                        if (WebSite.Sql.DbNullToGuid(cnb.ExecuteScalar()) == IdTemporary)
                        {
                            // Ignorer la réservation. C'est un doublon !
                            return;
                        }

                        var cm1 = new SqlCommand("insert into InternetOrder (Data) values (@pData); select @@identity;", cn);
                        cm1.Transaction = trans;
                        cm1.Parameters.Add("@pData", SqlDbType.VarBinary).Value = Serialized();
                        Id = WebSite.Sql.DbNullToInt(cm1.ExecuteScalar());
                    }
                    else if (Status == InternetOrderStatus.Completed)
                    {
                        // Empêcher d'annuler une commande preparée
                        var previous = Select(Id);
                        if (previous != null && previous.Status == InternetOrderStatus.Cancelled)
                        {
                            return;
                        }
                    }

                    var cm = new SqlCommand(@"update InternetOrder set 
    IdCustomer = @pIdCustomer, Status = @pStatus, SourceWeb = @pSourceWeb, Data = @pData, DateModified =@pDate, Total = @pTotal, 
    IdReferrer = @pIdReferrer, DateClientSent = @pDateClientSent, guid = @pGuid
                                       	    where id= @pId;", cn) { Transaction = trans };

                    cm.Parameters.Add("@pId", SqlDbType.Int).Value = Id;
                    cm.Parameters.Add("@pIdCustomer", SqlDbType.Int).Value = WebSite.Sql.ToDbNull(IdCustomer);
                    cm.Parameters.Add("@pStatus", SqlDbType.Int).Value = (int)Status;
                    cm.Parameters.Add("@pSourceWeb", SqlDbType.Bit).Value = SourceWeb;
                    cm.Parameters.Add("@pData", SqlDbType.VarBinary).Value = Serialized();
                    cm.Parameters.Add("@pTotal", SqlDbType.Decimal).Value = Total;
                    cm.Parameters.Add("@pDate", SqlDbType.DateTime).Value = DateModified;
                    cm.Parameters.Add("@pIdReferrer", SqlDbType.Int).Value = WebSite.Sql.ToDbNull(IdReferrer);
                    cm.Parameters.Add("@pDateClientSent", SqlDbType.DateTime).Value = WebSite.Sql.ToDbNull(DateClientSent);
                    cm.Parameters.Add("@pGuid", SqlDbType.UniqueIdentifier).Value = WebSite.Sql.ToDbNull(IdTemporary);

                    cm.ExecuteNonQuery();

                }
                finally
                {
                    if (cnTransaction == null)
                    {
                        cn.Dispose();
                    }
                }


                if (Status != InternetOrderStatus.Initial)
                {
                    if (broadcast)
                    {
                        if (Status == InternetOrderStatus.Completed || Status == InternetOrderStatus.Cancelled)
                        {
                            WebSite.CommunicationServer.Current.Broadcast(this);
                        }
                        else
                        {
                            WebSite.CommunicationServer.Current.BroadcastDelete(this);
                        }

                        // Appeler l'url de callback merci
                        if (!string.IsNullOrWhiteSpace(_settingsWeb.UrlCallBackReservation))
                        {
                            var reservationJson = JsonConvert.SerializeObject(new WebSite.Models.ReservationApi(this), Newtonsoft.Json.Formatting.Indented);
                            var reservationId = IdStr;
                            Task.Run(() =>
                            {
                                HttpStatusCode code = HttpStatusCode.OK;
                                string message = null;
                                try
                                {
                                    using (var client = new System.Net.WebClient())
                                    {
                                        client.Headers.Add("Content-Type", "text/json");
                                        client.Encoding = Encoding.UTF8;
                                        client.UploadString(_settingsWeb.UrlCallBackReservation, reservationJson);
                                    }
                                }
                                catch (WebException wex)
                                {
                                    if (wex.Response is HttpWebResponse resp)
                                    {
                                        code = resp.StatusCode;
                                    }
                                    message = wex.Message;
                                }
                                catch (Exception ex)
                                {
                                    code = HttpStatusCode.NotImplemented;
                                    message = ex.Message;
                                }
                                finally
                                {
                                    Pos.LogFile.LogJson("UrlCallBackReservation", new { ReservationId = reservationId, Code = code, Message = message });
                                }
                            });
                        }
                    }
                }
            }
        }

        public bool EnsureAllMessagesOrNotesHaveTag()
        {
            var somethingChanged = false;
            if (MessagesOrNotes != null)
            {
                foreach (var m in MessagesOrNotes)
                {
                    if (m.Tag == Guid.Empty)
                    {
                        m.Tag = Guid.NewGuid();
                        somethingChanged = true;
                    }
                }
            }

            return somethingChanged;
        }

        /// <summary>
        ///  Backup next to the site ...
        /// </summary>
        private void SaveToDisk(string reason)
        {
            if (Id == 0)
            {
                return;
            }

            try
            {
                var msgNoExtension = Util.GetFullPathAndCreateDirectory(string.Format("Reservation\\{0}\\{1}\\", Id - (Id % 1000), Id));
                var msgWithExtension = DateTime.Now.ToString("yyyy-MM-dd HHmmss") + "_" + Util.StripInvalideCaracter(reason, 50) + ".txt";

                Pos.Shared.UtilWeb.SerializedToJsonFile(this, msgNoExtension + msgWithExtension);
            }
            catch (Exception ex)
            {
                ExceptionLog.Log("Error in saving internet order to disk (backup)" + Id, ex);
            }
        }
        public string DownloadInvoice()
        {
            var path = System.Web.Hosting.HostingEnvironment.MapPath($"/App_Data/Reservation/{Id - Id % 1000}/{Id}/confirm.htm") ?? throw new ArgumentNullException("path");

            Util.CreateFolderIfNeeded(path);

            // File on disk ... but GetFileName has been change ...
            if (File.Exists(path))
            {
                return File.ReadAllText(path);
            }

            var client = new WebClient { Encoding = Encoding.UTF8 };
            var content = client.DownloadString(GetUrlEmail(false));
            File.WriteAllText(path, content);
            return content;
        }



        #endregion

        #region Ajustement en fonction de l'inventaire

        /// <summary>
        /// Réserver / retirer les items au cas où le client fait une erreur. Ne pas épuiser l'inventaire avant qu'il valide !
        /// </summary>
        /// <param name="add"></param>
        public void AdjustLinesToInventory(bool add)
        {
            foreach (var line in Lines)
            {
                AdjustLineToInventory(line, add);
            }
        }

        /// <summary>
        /// Réserver / retirer les items au cas où le client fait une erreur. Ne pas épuiser l'inventaire avant qu'il valide !
        /// </summary>
        /// <param name="item"></param>
        /// <param name="add"></param>
        public void AdjustLineToInventory(OrderLine item, bool add)
        {
            if (item.Quantity < 0)
            {
                return;
            }

            var product = Product.Cache(item.IdProduct);
            if (product == null)
            {
                return;
            }

            var inventory = product.GetInventoryForStore(IdStore);

            // Update Inventory In Process ...
            inventory.QtyInProcess += add ? item.Quantity : -item.Quantity;
            if (inventory.QtyInProcess < 0)
            {
                inventory.QtyInProcess = 0;
            }

            // Update qty reserved ...
            if (item.Reserved)
            {
                inventory.QtyReserved += add ? item.Quantity : -item.Quantity;
            }

            product.Save();
        }
        #endregion

        public void Delete()
        {
            if (Id > 0)
            {
                if (this.Status != InternetOrderStatus.Initial)
                {
                    // Save tombstone ...
                    global::WebSite.Deleted<InternetOrder>.DeleteObject(this);
                }

                using (var cn = WebSite.Sql.GetConnection())
                {
                    var command = new SqlCommand("delete from internetorder where id = @pId", cn);
                    command.Parameters.Add("@pId", SqlDbType.Int).Value = this.Id;

                    command.ExecuteNonQuery();
                }

            }

        }

        public void SetStatus(InternetOrderStatus newStatus)
        {
            if (newStatus != this.Status)
            {
                if (this.Status == InternetOrderStatus.Completed)
                {
                    this.AdjustLinesToInventory(false);
                }
                else if (newStatus == InternetOrderStatus.Completed)
                {
                    this.AdjustLinesToInventory(true);
                    this.LockPrice();
                }

                this.Status = newStatus;
                this.Save("Change status to " + newStatus, false);
            }
        }

        public static List<InternetOrder> FindByCustomer(int idCustomer, InternetOrderStatus status = InternetOrderStatus.ALL)
        {
            using (SqlConnection cn = WebSite.Sql.GetConnection())
            {
                using (SqlCommand command = new SqlCommand("select data from InternetOrder (nolock) where idCustomer = @pIdCustomer", cn))
                {
                    if (status != InternetOrderStatus.ALL)
                    {
                        command.CommandText += " and status = @pStatus";
                        command.Parameters.Add("@pStatus", SqlDbType.Int).Value = (int)status;
                    }

                    command.Parameters.Add("@pIdCustomer", SqlDbType.Int).Value = idCustomer;

                    var li = new List<InternetOrder>();
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var a = Deserialize((byte[])reader[0]);
                            a.Recalculate();

                            li.Add(a);
                        }

                        return li;
                    }
                }
            }
        }

        public static IEnumerable<InternetOrder> FindByIdProduct(int idProduct)
        {
            return FindReservations().Where(o => o.Lines.Any(l => l.IdProduct == idProduct));

        }

        public static List<InternetOrder> FindReservations()
        {
            return FindByStatus(InternetOrderStatus.Completed);
        }

        public static List<InternetOrder> FindNonEmptyModifiedSince(DateTime since)
        {
            var re = new List<InternetOrder>();

            using (var cn = WebSite.Sql.GetConnection())
            {
                try
                {
                    using (var command = new SqlCommand(
                @"select data, id from internetorder
with (nolock, INDEX(IX_InternetOrder_DateModified_Status)) 
where status = " + (int)InternetOrderStatus.Initial + @" and idcustomer is not null and total > 0 and DateModified > @pDate order by datemodified desc", cn))
                    {
                        WebSite.Sql.AddParameter(command, "@pDate", since);

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var inter = Deserialize((byte[])reader[0]);
                                if (inter.Id == 0)
                                {
                                    inter.Id = (int)reader[1];
                                }

                                re.Add(inter);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ExceptionLog.Log("Error in FindNonEmptyModifiedSince", ex);
                    throw;
                }
            }

            return re;
        }

        public static List<InternetOrder> FindByStatus(InternetOrderStatus status, int max = int.MaxValue, int idCustomer = 0)
        {
            var where = string.Empty;
            if (idCustomer != 0)
            {
                where += " and idCustomer = @pIdCustomer";
            }


            if (max == 0)
            {
                max = int.MaxValue;
            }
            var sw = new Stopwatch();
            sw.Start();
            var re = new List<InternetOrder>();
            using (var cn = WebSite.Sql.GetConnection())
            {
                try
                {
                    using (var command = new SqlCommand(
                        @"select top (@pMax) data, id, datecreated from internetorder
with (nolock, INDEX(IX_InternetOrder_DateModified_Status)) 
where status = @pStatus " + where, cn))
                    {
                        command.Parameters.Add("@pMax", SqlDbType.Int).Value = max;
                        command.Parameters.Add("@pStatus", SqlDbType.Int).Value = (int)status;
                        if (idCustomer != 0)
                        {
                            command.Parameters.Add("@pIdCustomer", SqlDbType.Int).Value = idCustomer;
                        }

                        if (max != int.MaxValue)
                        {
                            command.CommandText += " order by datemodified desc";
                        }                      
                        using (var reader = command.ExecuteReader())
                        {
                            sw.Restart();

                            while (reader.Read())
                            {
                                var order = Deserialize((byte[])reader[0]);
                                if (order.Id == 0)
                                {
                                    order.Id = (int)reader[1];
                                }

                                if (order.DateCreated == DateTime.MinValue)
                                {
                                    order.DateCreated = WebSite.Sql.DbNullToDateTime(reader[2]);
                                }

                                re.Add(order);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ExceptionLog.Log("Error in FindByStatus", ex);
                    throw;
                }
            }

            return re;
        }

        public void SetAsConfirmed(PaymentMethod method, decimal paiementMade = 0, long authorizationCode = 0, OnlineCardValidation onlineCardValidation = null)
        {
            // MAJ magasin...
            if (!Enum.IsDefined(typeof(PaymentMethod), method))
            {
                throw new Oblelor.OblelorException($"payment method not defined '{method}'");
            }

            var c = Customer;
            lock (this)
            {
                if (IsShippedByMail)
                {
                    IdStore = Settings.IdStoreDefault;

                    if (Lines.Any(l => !l.Product.CanBeAddToCartIfOutOfStock && l.Product.GetInStockOrCanBeCreated(IdStore) < l.Quantity))
                    {
                        foreach (var store in DatabaseInterface.ActiveStoresOnline.Where(s => s.ShipByMail && s.Id != IdStore))
                        {
                            if (Lines.All(l => l.Product.CanBeAddToCartIfOutOfStock || l.Product.GetInStockOrCanBeCreated(store.Id) >= l.Quantity))
                            {
                                IdStore = store.Id;
                                break;
                            }
                        }
                    }
                }

                // Assigner les cartes cadeaux
                foreach (var line in Lines)
                {
                    if (line.Product.IsGiftCard)
                    {
                        line.GiftsToActivate = new List<GiftCardInfo>();
                        line.TitleOverride = Translation.GetText("GiftCard") + ": ";
                        for (int x = 0; x < line.Quantity; x++)
                        {
                            GiftCardInfo info = new GiftCardInfo();
                            while (WebSite.GiftTransaction.GetGiftCardInfo(info.Number) != null)
                            {
                                info = new GiftCardInfo();
                            }

                            info.Amount = line.UnitPrice;
                            line.GiftsToActivate.Add(info);
                            line.TitleOverride += "#" + info.Number + " ";
                        }
                    }
                }

                var redeemPoints = Payments.Stamps > 0;
                if (c.Points < Payments.Stamps)
                {
                    // Securité pour empêcher des retraits non-permis (un point d'avance)
                    redeemPoints = false;
                }

                var useGiftCards = GiftCards != null && GiftCards.Count > 0;

                var GiftCardsTotal = 0m;
                if (useGiftCards)
                {
                    GiftCardsTotal = this.GiftCardsTotal;
                    if (GiftCardsTotal > Total)
                    {
                        this.ReduceGiftCardAmountToTotal();
                        GiftCardsTotal = this.GiftCardsTotal;
                    }

                    if (GiftCardsTotal == 0)
                    {
                        // If there is NO gift cards remaining after reduction, then useGiftCards = false.
                        useGiftCards = false;
                    }
                }


                if (paiementMade > 0 || redeemPoints || useGiftCards)
                {
                    var taSaleOnline = new Transaction();
                    taSaleOnline.IsWeb = true;
                    taSaleOnline.Payment.Amounts = new Dictionary<PaymentMethod, decimal>();

                    {
                        var amountPaiementByPoints = 0m;
                        if (redeemPoints)
                        {
                            amountPaiementByPoints = (decimal)Payments.Stamps.Value / _settingsWeb.StampExchangeNb * _settingsWeb.StampExchangeValue;
                            c.Points -= Payments.Stamps.Value;
                            Db.Customers.Save(c);
                            Payments.Stamps = 0;

                            // Replace the value for the database and reports
                            taSaleOnline.Payment.Amounts.Add(PaymentMethod.Points, amountPaiementByPoints);
                        }

                        if (useGiftCards)
                        {
                            foreach (var gc in GiftCards)
                            {
                                taSaleOnline.Payment.AddGiftCard(gc.Number, gc.Amount);
                            }
                            GiftCards = null; // Already saved in taSaleOnline
                        }

                        taSaleOnline.IdCustomer = IdCustomer;
                        taSaleOnline.TaxCode = TaxCode;
                        taSaleOnline.IdStore = IdStore;
                        if (taSaleOnline.IdStore == 0)
                        {
                            taSaleOnline.IdStore = _settingsWeb.IdStoreDefault;
                        }
                        taSaleOnline.IdPOS = 0;

                        // Faire de la gestion de dépôt un mode de paiement comme les autres
                        // Actual value ...
                        taSaleOnline.Total = paiementMade + amountPaiementByPoints + GiftCardsTotal;

                        taSaleOnline.IsWeb = true;
                        taSaleOnline.IdInternetOrder = Id;

                        if (paiementMade > 0)
                        {
                            taSaleOnline.Payment.Amounts.Add(method, paiementMade);
                        }

                        // optimize to not save all the commande ...
                        taSaleOnline.Ext.Customer = Customer;
                        taSaleOnline.Ext.HasShippingAddress = HasShippingAddress;
                        if (HasShippingAddress == true)
                        {
                            taSaleOnline.Ext.ShippingAddress = this.GetShippingAddress();
                        }
                        else
                        {
                            taSaleOnline.Ext.ShippingAddress = null;
                        }

                        taSaleOnline.Lines.Add(new TransactionLine { IdProduct = Product.SecurityDeposit.Id, ProductCode = Product.SecurityDeposit.Code, Desc = "Dépôt pour produit à venir", Qty = 1, UnitPrice = taSaleOnline.Total, });

                        SecurityDepositMade += taSaleOnline.Total;
                        PaymentAuthorizationCode = authorizationCode;
                        if (onlineCardValidation != null)
                        {
                            if (taSaleOnline.Payment.ApprovedTransactions == null)
                            {
                                taSaleOnline.Payment.ApprovedTransactions = new List<SaleResponse>();
                            }
                            taSaleOnline.Payment.ApprovedTransactions.Add(new SaleResponse { Approved = true, OnlineCardValidation = onlineCardValidation });
                        }
                        OnlineCardValidation = onlineCardValidation;

                        Save("security deposit made");

                        var lang = Lang;
                        foreach (var line in Lines)
                        {
                            // Ajouter un fantome en perte en ID 0 pour dire d'ajuster le depot (moins couteux que faire une deuxieme transaction
                            var desc = " - [dépôt] " + line.GetTitle(lang) + " ";
                            if (line.Quantity != 1)
                            {
                                desc += Util.DecimalToString(line.Quantity, false) + " x ";
                            }

                            desc += Util.AmountToStringSmart(line.UnitPrice, false) + " ";

                            if (line.Discount != 0)
                            {
                                desc += "-" + Util.AmountToStringSmart(line.Discount, false) + " ";
                            }

                            desc += "+ tx";

                            taSaleOnline.Lines.Add(new TransactionLine { IdProduct = Product.SecurityDeposit.Id, Qty = line.Quantity, Desc = desc });
                        }

                        if (this.ShippingCost > 0)
                        {
                            taSaleOnline.Lines.Add(new TransactionLine { IdProduct = Product.SecurityDeposit.Id, Qty = 1, Desc = " - [dépôt] livraison " + Util.AmountToStringSmart(this.ShippingCostIfShipping, false) + "+ tx" });
                        }
                        else if (IsShipping && ShippingCostIfShipping == -1)
                        {
                            taSaleOnline.Lines.Add(new TransactionLine { IdProduct = Product.SecurityDeposit.Id, Qty = 1, Desc = " - [dépôt] livraison NON PAYÉ - à confirmer" });
                        }

                        taSaleOnline.Save();

                        // Give gift cards once payment is approved.
                        if (Pos.Shared.Settings.Current.GiftCardInstantDelivery)
                        {
                            var countMaxForSendingEmail = 10;

                            var sendMail = new SendGiftCardEmail();
                            foreach (var line in Lines)
                            {
                                if (line.GiftsToActivate != null)
                                {
                                    foreach (var gift in line.GiftsToActivate)
                                    {
                                        sendMail.Send(gift, Customer);
                                        if (countMaxForSendingEmail-- <= 0)
                                        {
                                            break;
                                        }
                                    }
                                }

                                if (countMaxForSendingEmail <= 0)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }

                DateClientSent = DateTime.Now;
                PaymentMode = method.ToString();

                // Gift card must have a subitem. Different than components. The subitem value is adjusted and PrintAlone is adjusted accordingly ...
                if (DisableSubItems == false)
                {
                    var subItems = Lines.Where(l => l.HasSubItems(this)).ToArray();
                    var newLinesFix = new Dictionary<int, OrderLine>();
                    foreach (var subLine in subItems)
                    {
                        var parentIndex = Lines.IndexOf(subLine);
                        foreach (var subitem in subLine.Product.SubItems)
                        {
                            if (Product.Cache(subitem.Key) != null)
                            {
                                if (_settingsWeb.GroupProductNotTangible)
                                {
                                    if (!newLinesFix.TryGetValue(subitem.Key, out var orderLine))
                                    {
                                        orderLine = new OrderLine();
                                        orderLine.IdProduct = subitem.Key;

                                        // Allow positionning of gift card even if there is 2 cards !
                                        Lines.Insert(parentIndex++, orderLine);

                                        newLinesFix.Add(subitem.Key, orderLine);
                                    }

                                    orderLine.Quantity += subitem.Value * subLine.Quantity;
                                }
                                else
                                {
                                    var orderLine = new OrderLine();
                                    orderLine.IdProduct = subitem.Key;
                                    orderLine.Quantity = subitem.Value * subLine.Quantity;
                                    Lines.Insert(parentIndex++, orderLine);
                                }
                            }
                        }
                    }

                    DisableSubItems = true;
                }

                Status = InternetOrderStatus.Completed;
                if (HasShippingAddress != true)
                {
                    ShippingAddress = null;
                }

                LockPrice();

                // Track in stock ...
                foreach (var line in Lines)
                {
                    line.Reserved = false;
                    line.WasInStockAtTimeOfOrder = line.Product.IsInStock(this);
                }

                if (IsShipping)
                {
                    ShippingOverride = ShippingCostIfShipping;
                }
                else
                {
                    ShippingOverride = 0;
                }

                if (IdStore == 0)
                {
                    IdStore = _settingsWeb.IdStoreDefault;
                }

                AdjustLinesToInventory(true);
                if (!string.IsNullOrWhiteSpace(Notes))
                {
                    AddNote(new MessageOrNote { Text = Notes, IsCustomer = true });
                    Notes = null;
                }
                Save("Initial customer proceed");

                c.LastCompletedOrderOnline = Id;
                Db.Customers.Save(c);

                string internetOrderFullPath = Util.GetFullPathAndCreateDirectory(string.Format("InternetOrders\\{0}\\{1}\\", System.DateTime.Now.Year, System.DateTime.Now.Month));
                try
                {
                    // Hash number is ok in filename
                    internetOrderFullPath += string.Format("{0}-{1}{2}", Id, Util.StripInvalideCaracter(c.Name, int.MaxValue), ".txt");
                    File.WriteAllText(internetOrderFullPath, Newtonsoft.Json.JsonConvert.SerializeObject(this, Formatting.Indented));

                }
                catch (Exception ex)
                {
                    ExceptionLog.Log($"Error while doing the serialization backup for order #{Id}. Path: {internetOrderFullPath}", ex);
                }

                // Only email when it's a real customer #2409
                // External services
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        var m = new MessageOrNote() { IsAutomaticMessage = true };

                        SendEmailToCustomer(m, _settingsWeb.BccAdminInvoice);
                        AddNote(m);
                        this.Save("original send");
                    }
                    catch (Exception
#if DEBUG
                        ex
#endif
                        )
                    {

#if DEBUG
                        Console.WriteLine(ex.Message);
#endif
                    }

                    return;
                });

                // Send copy to another email
                {
                    var lines = _settingsWeb.GetPrivate("InvoiceCopy", null);
                    if (!string.IsNullOrWhiteSpace(lines))
                    {
                        try
                        {
                            var invoiceCopyRecipients = JArray.Parse(lines);
                            foreach (JToken token in invoiceCopyRecipients)
                            {
                                var idgroup = token.Value<int>("IdGroup");
                                if (idgroup == 0 || c.IsPartOfGroup(idgroup))
                                {
                                    var email = token.Value<string>("Email");
                                    if (!string.IsNullOrWhiteSpace(email) && Regex.IsMatch(email, @"^(([-._+0-9a-zA-Z'])+@(([0-9a-zA-Z])+([-0-9a-zA-Z])*\.)+[a-zA-Z]{2,9})$"))
                                    {
                                        WebSite.SendEmail.Send(GetUrlEmail(false), new System.Net.Mail.MailAddress(email), this.Store?.EmailCustomers);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ExceptionLog.Log("Failed to send Invoice copy", ex);
                        }
                    }
                }

                // Send copy to another email
                var shippingEmail = this.Settings.Get("_ReservationShippingEmailCC", null);
                if (!string.IsNullOrWhiteSpace(shippingEmail) && IsShipping)
                {
                    var emails = SendEmail.SplitEmail(shippingEmail);
                    var task = Task.Factory.StartNew(() =>
                    {
                        return (global::WebSite.SendEmail.Send(GetUrlEmail(false), emails, this.Store?.EmailCustomers));
                    });
                }

                // Sauvegarder la réservation sur l'ordinateur par frétiquité ...
                if (System.Web.HttpContext.Current != null)
                {
                    System.Web.HttpContext.Current.Session["LastOrderConfirmation"] = this.DownloadInvoice();
                }

                SessionVariable.LastCompletedOrder = this;
                SessionVariable.CurrentOrder = null;
            }
        }


        public void ReduceGiftCardAmountToTotal()
        {
            var total = Total;
            if (total <= 0)
            {
                GiftCards = null;
            }
            else
            {
                while (GiftCardsTotal > total)
                {
                    var last = GiftCards.Last();
                    var mentantATrouver = GiftCardsTotal - total;
                    last.Amount -= mentantATrouver;

                    if (last.Amount <= 0)
                    {
                        GiftCards.Remove(last);
                    }
                }
            }
        }

        /// <summary>
        ///     Verifie si un produit peut être ajouté à la commande et ajust les quantités
        /// </summary>
        /// <returns></returns>
        public bool RemoveProductCantBeOrdered()
        {
            var re = false;
            if (Lines == null)
            {
                return re;
            }

            // Content outy of line ....
            foreach (var item in Lines)
            {
                var product = item.Product;
                if (product == null)
                {
                    Lines.Remove(item);
                    return true;
                }

                // Max per client 
                if (product.MaxQtyPerClient != 0)
                {
                    if (item.Quantity > product.MaxQtyPerClient)
                    {
                        item.Quantity = product.MaxQtyPerClient;
                        WebSite.UserMessage.AddMessage(WebSite.MsgCategory.Info, Translation.GetText("QtyMaxPerClient") + ":" + Util.DecimalToString(product.MaxQtyPerClient, false), product.TitleFull);
                        return re;
                    }
                }

                if (_settingsWeb.PreventAddToCartIfOutOfStock)
                {
                    // Produit expiré ? et produit en soldage
                    var maxOrderable = product.MaxQtyOrderedOnline(this, out var removedFromCart);

                    if (removedFromCart == false)
                    {
                        // Product item can be added to cart ?
                        if (!product.CanBeAddedToCart(this))
                        {
                            maxOrderable = 0;
                        }

                        if (item.Quantity > maxOrderable)
                        {
                            item.Quantity = Math.Max(0, maxOrderable);

                            if (item.Quantity <= 0)
                            {
                                WebSite.UserMessage.AddMessage(WebSite.MsgCategory.Info, Translation.GetText("CartNotInStockCannotBeAdded"), Translation.GetText("CartProductRemovedTitle"),
                                    item.Product.GetUrl(), product.TitleFull);
                            }
                            else
                            {
                                WebSite.UserMessage.AddMessage(WebSite.MsgCategory.Info, string.Format(Translation.GetText("CartLimitedQuantity"), product.TitleFull, (int)maxOrderable), Translation.GetText("CartLimitedQuantityTitle"));
                            }

                            re = true; // Ajusté
                        }
                    }
                }
            }

            return re;
        }

        public static int DeleteOldCart()
        {
            using (var cn = WebSite.Sql.GetConnection())
            {
                // lister les id des produits 
                var l = $"delete from {SqlTableName} where Datemodified < @pDate and status = {(int)InternetOrderStatus.Initial}"
                    ;
                using (var command = new SqlCommand(
l, cn))

                {
                    command.Parameters.Add("@pDate", SqlDbType.DateTime).Value = DateTime.Today.AddYears(-1);
                    return command.ExecuteNonQuery();
                }
            }
        }


        public const string SqlTableName = "internetorder";

        #region Associating an stroe to a website cookie
        public const string CookieNameFilterByStore = "mag";
        #endregion

        public void SetStore(int idStore, Oblelor.ICookie cookie)
        {
            if (idStore == this.IdStore)
            {
                return;
            }

            this.IdStore = idStore;
            this.RemoveProductCantBeOrdered();

            if (this.Id != 0)
            {
                this.Save("set store to " + idStore);
            }

            if (cookie != null)
            {
                if (idStore == 0)
                {
                    cookie.CookieRemove(CookieNameFilterByStore);
                }
                else
                {
                    cookie.CookieSet(CookieNameFilterByStore, idStore.ToString());
                }
            }
        }

        /// <summary>
        /// Twin-brother
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="bcc"></param>
        /// <returns></returns>
		public bool SendEmailToCustomer(MessageOrNote msg, bool bcc = false)
		{
			var c = Customer;
			if (c == null)
			{
				return false;
			}

			string error;
            global::WebSite.SendEmail.SendToCustomer(GetUrlEmail(true), c, out error, bcc, Store?.EmailCustomers);
			if (!string.IsNullOrWhiteSpace(error))
			{
                msg.EmailError = error;
                Save("error sending email", false);
				return false;
			}

			{
				// Backup the copy (Q&D)
				try
				{
					var client = new WebClient { Encoding = Encoding.UTF8 };
                    msg.EmailHtml = client.DownloadString(GetUrlEmail(true));
					Save("email backup", false);
				}
				catch (Exception)
				{
				}
			}

			return true;
		}


		// Make sure you don't sell the same item at the same time ? ..., 
		public bool IsAlreadyConfirmed()
		{
			var c = Customer;

			// 1) Vérifier si la réservation est valide
			if (Id != 0 && Status == InternetOrderStatus.Completed)
			{
				// 2) Vérifier si la réservation correspond à la réservation sauvegardée au client
				if (c?.LastCompletedOrderOnline == Id)
				{
					// Tag this a the last completed transaction, so we can easily display invoice to customer
					SessionVariable.LastCompletedOrder = this;
					return true;
				}
			}

			return false;
		}



        #endregion
    }
}
