using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;
using Oblelor;
using Oblelor.Models;
using Newtonsoft.Json;
using ProtoBuf;

namespace Pos.Shared
{
    /// <summary>
    /// Promotion Definition.
    /// </summary>
    [DataContract]
    public class Promotion : BaseObj, IProtoBufSerializable, ISerialized, IType, IStandardObject, IPriority
    {
        public const int IdPromotionLiquidation = -1;
        public static int CacheVersion; // static and won't be save

        /// <summary>
        /// Gets or sets ID Promotion.
        /// </summary>
        /// <value>
        /// ID Promotion.
        /// </value>
        [DataMember(Order = 20)]
        public int Id { get; set; }

        public ObjectType ObjType { get { return ObjectType.Promotion; } }

        /// <summary>
        /// Gets or sets group id concerned by the promotion.
        /// </summary>
        /// <value>
        /// Group Id.
        /// </value>
        [Obsolete("Use ApplyToEveryone and ApplyToGroups")]
        [DataMember(EmitDefaultValue = false, Order = 1)]
        public int ApplyToIdGroup { get; set; }

        /// <summary>
        /// Gets or sets the quantity.
        /// </summary>
        /// <value>
        /// The quantity.
        /// </value>
        [DataMember(EmitDefaultValue = false, Order = 2)]
        public int Qty { get; set; }

        /// <summary>
        /// Gets or sets condition product needed.
        /// </summary>
        /// <value>
        /// list of condition product ID.
        /// </value>
        [DataMember(EmitDefaultValue = false, Order = 3)]
        public HashSet<int> ConditionIdProducts { get; set; }

        /// <summary>
        /// Gets or sets condition category products needed.
        /// </summary>
        /// <value>
        /// list of condition category product ID.
        /// </value>
        [DataMember(EmitDefaultValue = false, Order = 4)]
        public HashSet<int> ConditionIdCategories { get; set; }

        /// <summary>
        /// Gets or sets Minimum transaction amount needed.
        /// </summary>
        /// <value>
        /// Minimum Transaction Amount
        /// </value>
        [DataMember(EmitDefaultValue = false, Order = 5)]
        public decimal ConditionTotal { get; set; }

        /// <summary>
        /// Gets or sets if the transaction must be done on customer birthday.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [condition birthday]; otherwise, <c>false</c>.
        /// </value>
        [DataMember(EmitDefaultValue = false, Order = 6)]
        public bool ConditionBirthday { get; set; }

        /// <summary>
        /// Gets or sets percentage of the rebate.
        /// </summary>
        /// <value>
        /// Rebate Percentage
        /// </value>
        [DataMember(EmitDefaultValue = false, Order = 7)]
        public decimal PromoRebatePercentage { get; set; }

        /// <summary>
        /// Gets or sets value of the rebate in dollar.
        /// </summary>
        /// <value>
        /// Rebate Amount
        /// </value>
        [DataMember(EmitDefaultValue = false, Order = 8)]
        public decimal PromoRebateAmount { get; set; }

        /// <summary>
        /// This is true only for the two percentage templates that have neither a percentage nor an
        /// amount set; _RebateAmount then takes the product taxes off instead.
        /// </summary>
        public bool PromoNoTaxes
        {
            get
            {
                return PromoRebatePercentage == 0
                    && PromoRebateAmount == 0
                    && (Template == TemplateType.ZRebateOnEverything || Template == TemplateType.ZRebateWhenPurchasingX);
            }
        }

        /// <summary>
        /// Those are the exact product to which the promotion will apply.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 10)]
        public HashSet<int> PromoIdProductsY { get; set; }

        /// <summary>
        /// Those are the product category to which the promotion will apply.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 11)]
        public HashSet<int> PromoIdCategoriesY { get; set; }

        /// <summary>
        /// Gets or sets Start date.
        /// </summary>
        /// <value>
        /// The information valid from.
        /// </value>
        [DataMember(EmitDefaultValue = false, Order = 13)]
        public DateTime InfoValidFrom { get; set; }

        /// <summary>
        /// Expiration date of the promotion, after this date, promotion is no longer activated
        /// Null means the promotion will never expire.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 14)]
        public DateTime _InfoValidTo { get; set; }

        public DateTime InfoValidTo
        {
            // A liquidation always reports MinValue, which counts as "never expires", so
            // IsDiscount is false and DeletedExpiredPromotion skips it.
            get => IsLiquidation ? DateTime.MinValue : _InfoValidTo;
            set => _InfoValidTo = value;
        }

        /// <summary>
        /// Gets or sets Liquidation/
        /// </summary>
        /// <value>
        /// If this promotion is a liquidation or not
        /// </value>
        [DataMember(EmitDefaultValue = false, Order = 15)]
        public bool InfoLiquidation { get; set; }

        private string _infoIcon;

        /// <summary>
        /// Gets or sets an icon representing the current promotion.
        /// </summary>
        /// <value>
        /// The information icon.
        /// </value>
        [DataMember(EmitDefaultValue = false, Order = 16)]
        public string InfoIcon
        {
            get { return _infoIcon ?? "cost2.png"; }
            set { _infoIcon = value; }
        }

        [DataMember(EmitDefaultValue = false, Order = 40)]
        public bool NoFreeShipping { get; set; }

        [DataMember(EmitDefaultValue = false, Order = 41)]
        public bool NoPoints { get; set; }

        /// <summary>
        /// Gets or sets the template.
        /// </summary>
        /// <value>
        /// The template type.
        /// </value>
        [DataMember(EmitDefaultValue = false, Order = 18)]
        public TemplateType Template { get; set; }

        public enum TemplateType
        {
            /// <summary>
            /// Cannon Be Set, No Template
            /// </summary>
            Undefined = 0,

            /// <summary>
            /// % Rebate on everything
            /// </summary>
            ZRebateOnEverything,

            /// <summary>
            /// % Rebate when purchasing product X
            /// </summary>
            ZRebateWhenPurchasingX = 4,

            /// <summary>
            /// X at W rebate
            /// 1 + 1, 2 for..., 3 for..., etc
            /// </summary>
            XatW = 6,

            /// <summary>
            /// Specific Price
            /// </summary>
            SpecificPrice,

            /// <summary>
            /// Manual Liquidation
            /// </summary>
            PriceLiquidation,

            /// <summary>
            /// Cost Price + x%
            /// </summary>
            CostPlus,

            /// <summary>
            /// flyer / Promotional Price.
            /// </summary>
            Flyer,

            LAST_SINGLE_REBATE = 49,

            /// <summary>
            /// Buy $$$ of products X get product Y
            /// </summary>
            BuyAmtXandGetX = 54,

            /// <summary>
            /// Buy $$$ of products X get product Y
            /// </summary>
            BuyAmtXandGetY = 55,

            /// <summary>
            /// X for W amount (can include any taxed product (to be proportional with a special product, use the new law instaed : dispatch))
            /// </summary>
            AmtXforW = 70,  // Buy <Qty> for <PromoRebateMount>

            GroupVolume = 71, // Buy <Qty> some percentage off
            
            LAST_GROUP_REBATE = 89,


            /// <summary>
            /// X at W rebate
            /// 1 + 1, 2 for..., 3 for..., etc
            /// </summary>
            ArticleOfChoiceAt = 90,

            _GiftCard = 100,

            /// <summary>
            /// Shipping fees reduction
            /// </summary>
            Shipping = 200,

            PointBonus = 300
        }

        /// <summary>
        /// Gets or sets day of the week limitations.
        /// </summary>
        /// <value>
        /// Bit set of day of the week.
        /// </value>
        [DataMember(EmitDefaultValue = false, Order = 19)]
        public int DayOfWeek { get; set; }

        /// <summary>
        /// Gets or sets if this promotion is cannot be use in store.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [not in store]; otherwise, <c>false</c>.
        /// </value>
        [DataMember(EmitDefaultValue = false, Order = 21)]
        public bool NotInStore { get; set; }

        public bool ValidInStore { get { return !NotInStore; } }

        /// <summary>
        /// Gets or sets if this promotion is cannot be use online.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [not online]; otherwise, <c>false</c>.
        /// </value>
        [DataMember(EmitDefaultValue = false, Order = 22)]
        public bool NotOnline { get; set; }
        public bool ValidOnline { get { return !NotOnline; } }

        /// <summary>
        /// Gets or sets if the product need to be in principal category to met the condition.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [category principal only]; otherwise, <c>false</c>.
        /// </value>
        [DataMember(EmitDefaultValue = false, Order = 23)]
        public bool CategoryPrincipalOnly { get; set; }

        /// <summary>
        /// Gets or sets condition exclusion product.
        /// </summary>
        /// <value>
        /// list of condition category product ID.
        /// </value>
        [DataMember(EmitDefaultValue = false, Order = 24)]
        public HashSet<int> ConditionExclusionIdProducts { get; set; }

        /// <summary>
        /// Gets or sets condition exclusion category products.
        /// </summary>
        /// <value>
        /// list of condition category product ID.
        /// </value>
        [DataMember(EmitDefaultValue = false, Order = 25)]
        public HashSet<int> ConditionExclusionIdCategories { get; set; }

        /// <summary>
        /// Gets or sets promo code associated with the promotion
        /// </summary>
        [DataMember(EmitDefaultValue=false, Order = 26)]
        public string PromoCode
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the id of USErGroup eligible for this promotion.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 27)]
        public List<int> ApplyToGroups { get; set; }

        /// <summary>
        /// True if apply to every user.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 28)]
        public bool ApplyToEveryone { get; set; }

        /// <summary>
        /// Description FR
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 30)]
        public string DescriptionFr { get; set; }

        /// <summary>
        /// Description EN
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 31)]
        public string DescriptionEn { get; set; }

        /// <summary>
        /// Gets or sets Short Desription FR.
        /// </summary>
        /// <value>
        /// short Text.
        /// </value>
        [DataMember(EmitDefaultValue = false, Order = 32)]
        public string DescriptionShortFr { get; set; }

        /// <summary>
        /// Gets or sets Short Description EN.
        /// </summary>
        /// <value>
        /// short Text.
        /// </value>
		[DataMember(EmitDefaultValue = false, Order = 33)]
        public string DescriptionShortEn { get; set; }


        private const string DefaultPromoShortText = "Promo";

        /// <summary>
        /// The promotion is valid only if the product X is available, as a rebate might be profitless without it.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 34)]
        public bool OnlyProductInStock { get; set; }


        [DataMember(EmitDefaultValue = false, Order = 35)]
        public int Qty2 { get; set; }


        [DataMember(EmitDefaultValue = false, Order = 36)]
        public bool NotPrintInvoice { get; set; }
        public bool PrintInvoice { get { return !NotPrintInvoice; } set { NotPrintInvoice = !value; } }

        [DataMember(EmitDefaultValue = false, Order = 37)]
        public bool IsDeleted { get; set; }

        [DataMember(EmitDefaultValue = false, Order = 42)]
        public HashSet<char> CustomerTaxCodeOnly { get; set; }

        [DataMember(EmitDefaultValue = false, Order = 43)]
        public bool NoMixnMatch { get; set; }

        [DataMember(EmitDefaultValue = false, Order = 44)]
        public bool HideOnlineIfInStoreOnly { get; set; }

        public bool VisibleOnlineIfInStoreOnly { get => !HideOnlineIfInStoreOnly; set => HideOnlineIfInStoreOnly = !value; }

        /// <summary>
        /// Flyer prices
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 45)]
        public Dictionary<int, decimal> FlyerPrices { get; set; }

        /// <summary>
        /// If a promotion is scheduled to start tomorow it will be visible online today (default false)
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 46)]
        public bool IsVisibleOnlineBeforeDate { get; set; }

        [DataMember(EmitDefaultValue = false, Order = 47)]
        public float Priority { get; set; }

        public float PrioritySecondary
        {
            get
            {
                // If no discount allow 110% merge

                if (PromoRebateAmount > 0)
                    return -.25F;

                if (PromoRebatePercentage == 0)
                    return -1F;

                return -(float)Util.SafeDivision(100 - PromoRebatePercentage, 100);
            }
        }

        /// <summary>
        /// Limit the customer user to a single use
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 48)]
        public bool IsSingleUsePerCustomer { get; set; }

        public decimal GetFlyerPrice(int idProduct)
        {
            if (FlyerPrices == null)
            {
                return 0;
            }

            FlyerPrices.TryGetValue(idProduct, out var price);
            return price;
        }

        [DataMember(Order = 49)]
        public int IdImage { get; set; }

        #region METHODS

        public string Description
        {
            get { return GetDescription(); }
        }

        public string DescriptionPrint
        {
            get
            {
                if (PromoCode != null)
                    return "[" + PromoCode + "] " + GetDescription();

                return GetDescription();
            }
        }

        public string DescriptionShort
        {
            get { return GetDescriptionShort(); }
        }

        public bool IsLiquidation => InfoLiquidation;
        
        public bool IsDiscount => !InfoLiquidation && InfoValidTo != DateTime.MinValue;

        public bool IsPermanent => !IsLiquidation && !IsDiscount;

        /// <summary>
        /// The template range depends on the numeric enum values: single rebates are below
        /// LAST_SINGLE_REBATE (49) and group rebates between 49 and LAST_GROUP_REBATE (89). New
        /// templates have to be numbered inside the right range.
        /// </summary>
        public bool IsTemplateRebate => Template != TemplateType.Undefined && Template < TemplateType.LAST_GROUP_REBATE;

        public bool IsTemplateRebateSingle => IsTemplateRebate && Template < TemplateType.LAST_SINGLE_REBATE;

        public bool IsTemplateRebateGroup => IsTemplateRebate && Template > TemplateType.LAST_SINGLE_REBATE;

        public bool HasXCondition => ConditionIdCategories != null && ConditionIdCategories.Count > 0
                                || ConditionIdProducts != null && ConditionIdProducts.Count > 0;

        /// <summary>
        /// Gets the description short.
        /// </summary>
        /// <param name="lang">
        /// The language
        /// </param>
        /// <returns>
        /// Promotion Description
        /// </returns>
        public string GetDescriptionShort(string lang = null)
        {
            if (lang == null) lang = Translation.Lang;

            if (!Translation.IsEnglish(lang))
            {
                if (!string.IsNullOrWhiteSpace(DescriptionShortFr)) return DescriptionShortFr;
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(DescriptionShortEn)) return DescriptionShortEn;
            }

            return DefaultPromoShortText;
        }

        /// <summary>
        /// Gets the description.
        /// </summary>
        /// <param name="lang">
        /// The language
        /// </param>
        /// <returns>
        /// Promotion Description
        /// </returns>
        private string GetDescription(string lang = null)
        {
            if (lang == null)
                lang = Translation.Lang;

            if (!Translation.IsEnglish(lang))
            {
                if (!string.IsNullOrWhiteSpace(DescriptionFr))
                    return DescriptionFr;
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(DescriptionEn))
                    return DescriptionEn;
            }

            return string.Format("Promotion #{0}", Id);
        }

        /// <summary>
        /// Calculate Simple rebate for the product.
        /// </summary>
        /// <param name="product">
        /// The product.
        /// </param>
        /// <returns>
        /// Rebate Amount
        /// </returns>
        public decimal RebateAmount(Product product)
        {
            return Math.Round(_RebateAmount(product, product.Price), 2);
        }

        public decimal RebateAmount(Product product, decimal unitPrice, decimal quantity)
        {
            return Math.Round(_RebateAmount(product, unitPrice) * quantity, 2);
        }

        private decimal _RebateAmount(Product product, decimal unitPrice)
        {
            if (product == null)
            {
                return 0;
            }
            // The liquidation promotion ignores the template and the unit price passed in. The
            // rebate is the list price minus the liquidation price, or zero when no liquidation
            // price is set.
            if (Id == IdPromotionLiquidation)
            {
                if (product.PriceLiquidation == 0)
                    return 0;
                return product.Price - product.PriceLiquidation;
            }

            // A product that cannot have a rebate, or one out of stock when OnlyProductInStock is
            // set, gets no rebate. This check comes before every template except liquidation.
            if (product.CannotHaveRebate || (OnlyProductInStock && !product.IsInStock(null)))
                return 0;

            decimal d;

            if (Template == TemplateType.Flyer)
            {
                var flyerPrice = GetFlyerPrice(product.Id);
                if (flyerPrice != 0)
                    return unitPrice - flyerPrice;

                return 0;
            }

            if (Template == TemplateType.ZRebateWhenPurchasingX && !MeetConditionX(product))
                return 0;

            if (Template == TemplateType.XatW)
            {
                if (!MeetConditionX(product)) return 0;
                d = unitPrice - PromoRebateAmount;
            }
            else if (Template == TemplateType.CostPlus)
            {
                if (product.CostTotal == 0 || product.Price == 0)
                    return 0;

                if (!MeetConditionX(product))
                    return 0;

                // The price is brought down to cost plus the percentage. Example: a cost of 50 at
                // 20% gives 60, so at a unit price of 80 the rebate is 20. If the unit price is
                // below that, the rebate is negative.
                d = unitPrice - product.CostTotal * (1.0M + (PromoRebatePercentage / 100.0M));
            }
            else
            {
                // rebate on all product
                if (PromoRebateAmount > 0) d = PromoRebateAmount;
                else if (PromoRebatePercentage > 0) d = PromoRebatePercentage / 100 * unitPrice;
                else if (PromoNoTaxes)
                {
                    decimal tax = 0;
                    var productTax = product.GetTax();
                    if (productTax != null)
                    {
                        if (productTax.Tax1 > 0) tax += productTax.Tax1;

                        if (productTax.Tax2 > 0) tax += productTax.Tax2;
                    }

                    // This removes the tax from the price, so it acts as a tax-included price.
                    // Example: taxes of 5 and 9.975 make 14.975%, so 114.975 leaves 100 and the
                    // rebate is 14.975.
                    d = unitPrice - unitPrice / (1 + tax / 100);
                }
                else d = 0;
            }

            // When MinCost is set, the rebate is capped at the profit over MinCost, but only while
            // that profit is positive.
            if (product.MinCost != 0)
            {
                var profit = unitPrice - product.MinCost;
                if (profit > 0 && d > profit)
                    d = profit;
            }

            // can't have negative price
            if (d > unitPrice) d = unitPrice;

            return d;
        }

        public bool IsAffecting(Product product)
        {
            if (Template == TemplateType.PriceLiquidation)
                return product.PriceLiquidation != 0;

            if (Template == TemplateType.Flyer)
                return GetFlyerPrice(product.Id) != 0;

            return MeetConditionX(product) || MeetConditionY(product);
        }

        public bool MeetConditionX(Product product)
        {
            if (Id == IdPromotionLiquidation)
            {
                return product.PriceLiquidation > 0;
            }

            if (product.IsCombine)
            {
                // A combined product matches when any variant in its group with the same online
                // key matches. MeetExclusionX and MeetConditionY instead require every group
                // member to match.
                var group = DatabaseInterface.GetGroupOf(product.GroupByKey)?.Where(p => p.GroupByKeyOnline == product.GroupByKeyOnline);
                if (group == null) return false;
                return group.Any(MeetConditionX);
            }

            if (product.CannotHaveRebate || (OnlyProductInStock && !product.IsInStock(null)))
                return false;

            if (Template == TemplateType.ZRebateWhenPurchasingX
                || Template == TemplateType.BuyAmtXandGetX || Template == TemplateType.BuyAmtXandGetY)
            {
                // These templates need an X list. When both lists are null they match nothing,
                // instead of falling through to "applies to all" below.
                if (ConditionIdProducts == null && ConditionIdCategories == null)
                    return false; // definition is wrong
            }

            // A list that is set but empty is not null, so it does not reach this branch; it then
            // matches nothing further down.
            if (Template == TemplateType.ZRebateOnEverything
                || (ConditionIdProducts == null && ConditionIdCategories == null))
            {
                // no condition defined then aply to all
                return !MeetExclusionX(product);
            }

            var hasCondition = ConditionIdProducts != null && ConditionIdProducts.Count > 0;
            var hasConditionCats = ConditionIdCategories != null && ConditionIdCategories.Count > 0;

            var meetCondition = hasCondition && ConditionIdProducts.Contains(product.Id);

            bool meetCatCondition;
            if (CategoryPrincipalOnly)
            {
                meetCatCondition = hasConditionCats && product.IdCategoriesPrincipalComplete.Any(idCat => ConditionIdCategories.Contains(idCat));
            }
            else
            {
                meetCatCondition = hasConditionCats &&
                        product.IdCategoriesComplete.Any(idCat => ConditionIdCategories.Contains(idCat));
            }

            // In case of buy x and get y, we cannot have the y parmt
            if (Template == TemplateType.BuyAmtXandGetY && MeetConditionY(product))
            {
                return false;
            }

            return (meetCondition || meetCatCondition) && !MeetExclusionX(product);
        }

        /// <summary>
        /// Determines whether [is condition exclusion X] [the specified product X].
        /// </summary>
        /// <param name="product">The product x.</param>
        /// <returns>
        ///   <c>true</c> if [is condition exclusion X] [the specified product X]; otherwise, <c>false</c>.
        /// </returns>
        public bool MeetExclusionX(Product product)
        {
            if (product.IsCombine)
                return DatabaseInterface.GetGroupOf(product.GroupByKey).All(MeetExclusionX);

            bool hasCondition = (ConditionExclusionIdProducts != null && ConditionExclusionIdProducts.Count > 0);
            bool hasConditionCats = (ConditionExclusionIdCategories != null && ConditionExclusionIdCategories.Count > 0);
            bool meetCondition = hasCondition && ConditionExclusionIdProducts.Contains(product.Id);
            bool meetCatCondition = hasConditionCats &&
                                    product.IdCategoriesComplete.Any(idCat => ConditionExclusionIdCategories.Contains(idCat));
            return (meetCondition || meetCatCondition);
        }

        /// <summary>
        /// Determines whether [is condition Y] [the specified product X].
        /// </summary>
        /// <param name="product">The product X.</param>
        /// <returns>
        ///   <c>true</c> if [is condition X] [the specified product X]; otherwise, <c>false</c>.
        /// </returns>
        public bool MeetConditionY(Product product)
        {
            if (product.IsCombine)
                return DatabaseInterface.GetGroupOf(product.GroupByKey).All(MeetConditionY);

            var hasCondition = (PromoIdProductsY != null && PromoIdProductsY.Count > 0);
            var hasConditionCats = (PromoIdCategoriesY != null && PromoIdCategoriesY.Count > 0);
            var meetCondition = hasCondition && PromoIdProductsY.Contains(product.Id);
            var meetCatCondition = hasConditionCats && product.IdCategoriesComplete.Any(idCat => PromoIdCategoriesY.Contains(idCat));
            return (meetCondition || meetCatCondition);
        }

        #endregion

        #region Filtering Methods

        private bool IsValid(HashSet<int> idGroups, bool isBirthday, bool isOnline, DateTime date, IEnumerable<string> promoCodes, char taxCode, decimal orderTotal, decimal orderTotalInStock)
        {
            // When OnlyProductInStock is set, the minimum total is checked against the in-stock
            // subtotal only.
            var transactionTotalToEvaluate = OnlyProductInStock ? orderTotalInStock : orderTotal;

            return IsValidForDate(date) && IsValidForGroup(idGroups)
                 && IsValidForBirthday(isBirthday) && IsValidOnline(isOnline)
                 && IsValidForPromoCode(promoCodes) && IsValidForTaxCode(taxCode)
                 && (ConditionTotal == 0 || ConditionTotal <= transactionTotalToEvaluate);
        }

        private bool IsValidForBirthday(bool isBirthday)
        {
            return isBirthday || !ConditionBirthday;
        }

        private bool IsValidOnline(bool online)
        {
            return online ? !NotOnline : !NotInStore;
        }

        public bool IsValidForGroup(HashSet<int> idGroups)
        {
            // No Group, Applies to everyone
            if (ApplyToEveryone || (idGroups != null && idGroups.Contains(0)))
            {
                return true;
            }

            if (ApplyToGroups == null || idGroups == null)
                return false;

            return ApplyToGroups.Intersect(idGroups).Any();
        }

        public bool IsValidForDate(DateTime? date = null)
        {
            if (IsLiquidation)
                return true;

            return
                InfoValidFrom <= (date ?? DateTime.Today)
                && (InfoValidTo == DateTime.MinValue || InfoValidTo >= (date ?? DateTime.Today))
                && IsMatchingDayOfTheWeek((date ?? DateTime.Today).DayOfWeek, (DayWeek)DayOfWeek);
        }

        private bool IsValidForPromoCode(IEnumerable<string> promoCodes)
        {
            if (string.IsNullOrWhiteSpace(PromoCode))
                return true;

            // Promo codes are compared ignoring case, using the current culture.
            return promoCodes != null
                    && promoCodes.Contains(PromoCode, StringComparer.CurrentCultureIgnoreCase);
        }

        private bool IsValidForTaxCode(char taxCode)
        {
            if (CustomerTaxCodeOnly == null || CustomerTaxCodeOnly.Count == 0)
                return true;

            return CustomerTaxCodeOnly.Contains(taxCode);
        }

        public static Promotion[] FilterByContext(
            IEnumerable<Promotion> promotion, InternetOrder order, DateTime? date = null)
        {
            if (date == null)
                date = DateTime.Today;
            if (promotion == null)
                throw new Exception("Promotion list is not defined");
            if (order == null)
                throw new Exception("order is not defined");
            lock (promotion)
            {
                return promotion
                        .Where(p =>
                        {
                            // Any discount this promotion already gave on the order's lines is
                            // added back to the subtotal. Otherwise its own rebate could lower the
                            // total below ConditionTotal and make the promotion invalid.
                            decimal subTotalItem = order.SubTotalItem, subTotalItemInStock = order.SubTotalItemInStock;
                            foreach (var line in order.Lines)
                            {
                                // counted as discount
                                if (line.PromotionActive?.Id == p.Id)
                                {
                                    subTotalItem += line.Discount;
                                    if (line.Product.IsInStock(order))
                                        subTotalItemInStock += line.Discount;
                                }
                            }

                            return p.IsValid(order.GetIdGroups(), order.GetIsBirthday(), order.SourceWeb, date.Value, order.PromoCodes, order.TaxCode, subTotalItem, subTotalItemInStock);
                        })
                        .ToArray();
            }
        }

        public static IEnumerable<Promotion> FilterByRebateSingle(IEnumerable<Promotion> promotions)
        {
            return promotions.Where(p => p.IsTemplateRebateSingle);
        }

        public static IEnumerable<Promotion> FilterByRebateGroup(IEnumerable<Promotion> promotion)
        {
            return promotion.Where(p => p.IsTemplateRebateGroup);
        }

        public static IEnumerable<Promotion> FilterByPoints(IEnumerable<Promotion> promotion)
        {
            return promotion.Where(p => p.Template == TemplateType.PointBonus);
        }

        public static IEnumerable<Promotion> FilterByShipping(IEnumerable<Promotion> promotion)
        {
            return promotion.Where(p => p.Template == TemplateType.Shipping).OrderBy(p => p.ConditionTotal);
        }

        [Flags]
        public enum DayWeek
        {
            All = 0,
            Monday = 1,
            Tuesday = 2,
            Wednesday = 4,
            Thursday = 8,
            Friday = 16,
            Saturday = 32,
            Sunday = 64
        }

        private static bool IsMatchingDayOfTheWeek(DayOfWeek dayToday, DayWeek promotionDays)
        {
            // DayOfWeek is a bit mask over DayWeek, Monday = 1 to Sunday = 64, and 0 means every
            // day. Example: 96 means Saturday and Sunday only.
            if (promotionDays == 0) return true; // all week take it anytimes

            switch (dayToday)
            {
                case System.DayOfWeek.Sunday:
                    return ((promotionDays & DayWeek.Sunday) == DayWeek.Sunday);
                case System.DayOfWeek.Monday:
                    return ((promotionDays & DayWeek.Monday) == DayWeek.Monday);
                case System.DayOfWeek.Tuesday:
                    return ((promotionDays & DayWeek.Tuesday) == DayWeek.Tuesday);
                case System.DayOfWeek.Wednesday:
                    return ((promotionDays & DayWeek.Wednesday) == DayWeek.Wednesday);
                case System.DayOfWeek.Thursday:
                    return ((promotionDays & DayWeek.Thursday) == DayWeek.Thursday);
                case System.DayOfWeek.Friday:
                    return ((promotionDays & DayWeek.Friday) == DayWeek.Friday);
                case System.DayOfWeek.Saturday:
                    return ((promotionDays & DayWeek.Saturday) == DayWeek.Saturday);
                default:
                    return true;
            }
        }

        #endregion

        #region Discount

        /// <summary>
        /// Ah why is this c dumb without setProperties or nice variable methods
        /// </summary>
        private static List<OrderLine> GetXItemAtLeast(IEnumerable<OrderLine> lines, decimal requestedMinimum, decimal withRebatePercentageBelow, InternetOrder internetOrder)
        {
            List<OrderLine> result = new List<OrderLine>();

            // We might have 2 or more line for the same product, we need to agregate the item for the promotion
            foreach (var line in lines)
            {
                // Lines with zero or negative quantity, and lines already discounted at or above
                // this rate, are skipped. The rest are returned only when their total quantity
                // reaches the minimum.
                if (line.Quantity <= 0 || line.PromotionDiscountPercentage >= withRebatePercentageBelow) continue;
                result.Add(line);
            }

            if (result.Sum(l => l.Quantity) < requestedMinimum)
                return null;

            return result;
        }

        /// <summary>
        /// Ah why is this c dumb without setProperties or nice variable methods
        /// </summary>
        private static List<OrderLine> GetXItem(IEnumerable<OrderLine> lines, decimal requested, InternetOrder internetOrder, decimal? lastGroupsExactQuantity = null)
        {
            List<OrderLine> result = new List<OrderLine>();

            // We might have 2 or more line for the same product, we need to agregate the item for the promotion
            decimal total = 0;
            foreach (var line in lines)
            {
                // When a line would push the running total past the requested quantity, it is
                // split: this line keeps just enough to reach the target and a clone holding the
                // remainder goes in right after it in the order. Example: requested 3, total 2,
                // line quantity 4 gives remainder 3, so this line drops to 1 and the clone carries
                // 3.
                if (total + line.Quantity > requested)
                {
                    decimal remainder = total + line.Quantity - requested;
                    line.Quantity -= remainder;

                    var newLine = line.Clone();
                    newLine.Quantity = remainder;
                    internetOrder.Lines.Insert(internetOrder.Lines.IndexOf(line) + 1, newLine);
                }

                result.Add(line);

                total += line.Quantity;
                if (total == requested) break;
            }

            if (result.Sum(l => l.Quantity) < requested) return null;

            if (lastGroupsExactQuantity != null)
            {
                LastGroupSetQtyTo(result, lastGroupsExactQuantity.Value, internetOrder);
            }


            // Protect against rounding issue, do not use decimal division for float pourcentage of last line
            if (result.Count > 1 && lines.Count() == 1)
            {
                var discountTotal = result.Sum(l => l.Discount);
                var discount = Math.Round(Util.SafeDivision(discountTotal, result.Sum(l => l.Quantity)), 2);
                var totalTotal = discountTotal;

                foreach (var orderLine in result)
                {
                    if (orderLine == result.Last())
                        orderLine.DiscountCalculated = totalTotal;
                    else
                    {
                        orderLine.DiscountCalculated = discount * orderLine.Quantity;
                        totalTotal -= orderLine.DiscountCalculated;
                    }
                }
            }


            return result.Any() ? result : null;
        }

        public static void LastGroupSetQtyTo(List<OrderLine> result, decimal lastGroupsExactQuantity, InternetOrder internetOrder)
        {
            var totalOrderLines = result.Sum(l => l.Quantity);
            var totalOrder = internetOrder.Lines.Sum(l => l.Quantity);

            decimal totalConsumed = 0;
            // Walks the result from the end so the trailing lines make up the last group of
            // exactly lastGroupsExactQuantity units. A line that crosses the limit is split, and
            // its clone is added to the result and inserted after the line in the order.
            for (int i = result.Count - 1; i >= 0; i--)
            {
                var line = result[i];
                if (totalConsumed + line.Quantity > lastGroupsExactQuantity)
                {
                    // Add newLine
                    var newLine = line.Clone();
                    newLine.Quantity = lastGroupsExactQuantity - totalConsumed;
                    internetOrder.Lines.Insert(internetOrder.Lines.IndexOf(line) + 1, newLine);
                    result.Add(newLine);

                    line.Quantity -= newLine.Quantity;
                    totalConsumed += newLine.Quantity;
                }
                else
                {
                    totalConsumed += line.Quantity;
                }

                if (totalConsumed == lastGroupsExactQuantity) break;
            }
        }

        private bool IsGroupDiscount =>
            Template == TemplateType.AmtXforW || Template == TemplateType.BuyAmtXandGetX || Template == TemplateType.BuyAmtXandGetY ||
            Template == TemplateType.GroupVolume;

        internal void AssignDiscountToGroup(InternetOrder internetOrder)
        {
            // Only multi are important in this subsequent code
            if (!IsGroupDiscount)
            {
                return;
            }

            HashSet<Guid> exclusionList = new HashSet<Guid>();

            int safeBreak = 0;
            while (true)
            {
                // line already done not take into account
                var group = internetOrder.Lines
                    .Where(l => IsOrderLineMeetX(l, exclusionList))
                    .ToList();

                // This limits the loop to about 100 passes, since each applied group can start
                // another pass, and logs the order as JSON when the limit is reached.
                if (safeBreak++ > 100)
                {
                    ExceptionLog.Log("Promotion discount bug safety break #SBPLD. {json}", new Exception(), JsonConvert.SerializeObject(internetOrder));
                    return;
                }

                if (group.Count == 0)
                    break;

                // Under NoMixnMatch, only the lines of the product with the largest single line
                // are grouped together in this pass; those lines are excluded from the following
                // passes.
                if (NoMixnMatch)
                {
                    var line = group.OrderByDescending(l => l.Quantity).First();
                    exclusionList.Add(line.Tag);

                    List<OrderLine> filterResult = new List<OrderLine>() { line };
                    foreach (var l in group)
                    {
                        if (l == line || l.IdProduct != line.IdProduct)
                            continue;

                        filterResult.Add(l);
                        exclusionList.Add(l.Tag);
                    }

                    group = filterResult;
                }

                // Test for multi again after filtering to see if we can apply
                if (group.Count == 0)
                    break;


                // Lines with no active promotion come first, then the most expensive, then the
                // largest quantity, so GetXItem takes free high-priced lines before lines already
                // discounted by another promotion.
                group = group
                        .OrderBy(l => l.PromotionActive != null)
                        .ThenByDescending(l => l.UnitPrice)
                        .ThenByDescending(l => l.Quantity)
                        .ToList();


                var totalLinesQty = group.Sum(l => l.Quantity);


                if (Template == TemplateType.AmtXforW)
                {
                    if (Qty == 0)
                        break;


                    if (totalLinesQty < Qty)
                        break;
                    // The line list is copied before GetXItem, because GetXItem can split lines
                    // into the order. If the group rate turns out no better than the current
                    // discount, the copy is restored so the splits are undone.
                    var savedOrderLines = Util.Clone(internetOrder.Lines);
                    decimal O15 = 0;
                    var orderLines = GetXItem(group, Qty, internetOrder);
                    if (orderLines == null || !orderLines.Any())
                        return;

                    // D15 is the share of the selected lines' sell value already given as
                    // discount. Example: a discount of 5 on sales of 50 gives 0.10.
                    var D15 = Util.SafeDivision(orderLines.Sum(l => l.Discount), orderLines.Sum(l => l.UnitPrice * l.Quantity));
                    decimal sellPrice = orderLines.Sum(l => l.UnitPrice * l.Quantity);
                    decimal finalPrice = 0;
                    if (PromoRebateAmount == 0)
                    {
                        if (PromoRebatePercentage != 0)
                            O15 = PromoRebatePercentage / 100 * sellPrice;
                        else
                            O15 = sellPrice;
                    }
                    else
                    {
                        O15 = sellPrice - PromoRebateAmount;
                    }

                    // finalPrice is the share of the sell price taken off. Example: 3 items
                    // summing to 30 with PromoRebateAmount 20 give O15 = 10 and finalPrice 10/30 ≈
                    // 0.333. It replaces the current discount only when it is larger than D15.
                    finalPrice = Util.SafeDivision(O15, sellPrice);// % prix total

                    if (finalPrice > D15)
                    {
                        var groupKey = Guid.NewGuid();
                        DisbandGroup(orderLines, internetOrder);

                        // Prix pour chaque element
                        decimal unitPriceRebate = Util.SafeDivision(PromoRebateAmount, Qty);

                        foreach (var line in orderLines)
                        {
                            if (PromoRebateAmount == 0)
                            {
                                line.DiscountCalculated = line.Quantity * line.UnitPrice * finalPrice;
                            }
                            else
                            {
                                line.DiscountCalculated = line.Quantity * (line.UnitPrice - unitPriceRebate);
                            }

                            line.PromotionGroup = groupKey;
                            line.PromotionActive = this;
                            line.PromotionGroupDiscountPercentage = finalPrice;
                        }

                        // Lines in the matched group that were not taken into this set leave the
                        // exclusion list, so the next pass can try them in another set.
                        foreach (var l in group)
                        {
                            if (!orderLines.Contains(l))
                                exclusionList.Remove(l.Tag);
                        }

                        continue;
                    }

                    internetOrder.Lines = savedOrderLines;
                }
                else if (Template == TemplateType.BuyAmtXandGetX && totalLinesQty >= Qty + Qty2)
                {
                    //  (O15-C15)\O15

                    IEnumerable<OrderLine> orderLines = GetXItem(group, Qty + Qty2, internetOrder, Qty2);
                    if (orderLines == null || !orderLines.Any()) return;

                    decimal O15 = orderLines.Sum(l => l.UnitPrice * l.Quantity);
                    decimal C15 = 0;

                    int chosenQty = 0;
                    // Walks backwards over the last Qty2 units, which LastGroupSetQtyTo split off
                    // as the free or discounted part, and adds up their discount into C15.
                    foreach (var line in orderLines.Reverse())
                    {
                        chosenQty += (int)line.Quantity;
                        decimal sell = line.UnitPrice * line.Quantity;
                        if (PromoRebateAmount != 0)
                            C15 += sell - PromoRebateAmount;
                        else
                            C15 += sell - sell * PromoRebatePercentage / 100;

                        if (chosenQty == Qty2) break;
                    }

                    var rate = Util.SafeDivision(C15, O15);
                    // rate2 is the best discount these lines already have: either their current
                    // discount share or the largest group percentage on any of them. The new
                    // grouping is applied only when it is strictly better.
                    var rate2 = Math.Max(Util.SafeDivision(orderLines.Sum(l => l.Discount), orderLines.Sum(l => l.Quantity * l.UnitPrice)), orderLines.Max(l => l.PromotionGroupDiscountPercentage));
                    if (rate > rate2)
                    {
                        var groupKey = Guid.NewGuid();
                        DisbandGroup(orderLines, internetOrder);

                        // PO-6350 Merge promotion
                        decimal remaining = C15;

                        // The C15 total is handed out from the last line backwards, each line
                        // capped at its own sell value, so no line is discounted below zero.
                        foreach (var line in orderLines.Reverse())
                        {
                            line.DiscountCalculated = Math.Min(remaining, line.Quantity * line.UnitPrice);
                            remaining -= line.DiscountCalculated;

                            line.PromotionGroup = groupKey;
                            line.PromotionActive = this;
                            line.PromotionGroupDiscountPercentage = rate;
                        }

                        // snowball effect - we take again with the added discount
                        continue;
                    }
                }
                else if (Template == TemplateType.BuyAmtXandGetY && totalLinesQty >= Qty)
                {
                    // The Y lines are the lines that can take a discount, are not already under
                    // this promotion, and meet the Y condition. The most expensive come first, so
                    // the discount falls on the priciest Y items.
                    var filter = internetOrder.Lines.Where(l => l.CanHaveDiscount && l.PromotionActive != this && MeetConditionY(l.Product)).OrderByDescending(l => l.UnitPrice).ThenByDescending(l => l.Quantity).ToList();
                    var discountQty = filter.Sum(l => l.Quantity);
                    if (discountQty < Qty2)
                        break;

                    var orderLines = GetXItem(group, Qty, internetOrder);
                    var appliesOrderLinesDiscount = GetXItem(filter, Qty2, internetOrder);
                    // Exactly one Y line has to come back. If the Y quantity had to be split over
                    // several lines, the pass stops.
                    if (appliesOrderLinesDiscount == null || appliesOrderLinesDiscount.Count() != 1) // bug or bad config
                        break;
                    // Condition, tableau exemple
                    //  O15-P15\O15

                    //d'abord O15
                    if (orderLines == null) return;

                    decimal O15 = orderLines.Sum(l => l.UnitPrice * l.Quantity) + appliesOrderLinesDiscount.Sum(l => l.UnitPrice * l.Quantity);

                    // P15
                    var discountPercentage = Math.Max(orderLines.Max(l => l.PromotionGroupDiscountPercentage), appliesOrderLinesDiscount.Max(l => l.PromotionGroupDiscountPercentage));

                    decimal P15 = appliesOrderLinesDiscount.Sum(l => l.UnitPrice * l.Quantity);
                    //Give a little bonus XP 'cause i use factorisation for code readeability
                    if (PromoRebateAmount > 0)
                    {
                        P15 -= PromoRebateAmount;
                    }
                    else
                    {
                        // As in BuyAmtXandGetX, the amount or the percentage is what the Y items
                        // still cost, so neither set makes them free. Example: a Y value of 40 at
                        // 25% gives a discount of 40 − 10 = 30. rate is then P15 divided by the
                        // whole X+Y value.
                        P15 -= PromoRebatePercentage / 100 * P15;
                    }
                    // On cherche le pourcentage
                    var rate = Util.SafeDivision(P15, O15);

                    if (rate > discountPercentage)
                    {
                        // assemble orderlines

                        var groupKey = Guid.NewGuid();
                        DisbandGroup(orderLines, internetOrder);



                        foreach (var line in orderLines)
                        {
                            // The X lines carry the group key and rate but no discount of their
                            // own; the whole P15 amount sits on the Y line.
                            line.DiscountCalculated = 0;
                            line.PromotionGroup = groupKey;
                            line.PromotionActive = this;
                            line.PromotionGroupDiscountPercentage = rate;
                        }


                        // Normal discount
                        foreach (var line in appliesOrderLinesDiscount)
                        {
                            line.DiscountCalculated = P15;
                            line.PromotionGroup = groupKey;
                            line.PromotionActive = this;
                            line.PromotionGroupDiscountPercentage = rate;
                        }

                        // snowball effect - we take again with the added discount
                        continue;
                    }
                }
                else if (Template == TemplateType.GroupVolume && totalLinesQty >= Qty)
                {
                    var orderLines = GetXItemAtLeast(group, Qty, PromoRebatePercentage, internetOrder);
                    if (orderLines == null || !orderLines.Any()) return;

                    var discountPercentage = orderLines.Max(l => l.PromotionDiscountPercentage);

                    var rate = PromoRebatePercentage;
                    // PromoRebatePercentage is on a 0–100 scale, while PromotionDiscountPercentage
                    // and PromotionGroupDiscountPercentage are fractions, hence the division by
                    // 100 here and when the rate is stored.
                    if (rate / 100 > discountPercentage)
                    {
                        // assemble orderlines
                        var groupKey = Guid.NewGuid();
                        DisbandGroup(orderLines, internetOrder);

                        foreach (var line in orderLines)
                        {
                            line.DiscountCalculated = line.Quantity * (line.UnitPrice * PromoRebatePercentage / 100);
                            line.PromotionGroup = groupKey;
                            line.PromotionActive = this;
                            line.PromotionGroupDiscountPercentage = rate / 100;
                        }
                        continue;
                    }
                }

                // With mix-and-match allowed, a single pass covers every matching line, so the
                // loop ends. With NoMixnMatch, it goes on to the next product, because that
                // product's lines were put on the exclusion list above.
                if (!NoMixnMatch)
                    break;
            }
        }

        private bool IsOrderLineMeetX(OrderLine l, HashSet<Guid> exclusionList)
        {
            // A line qualifies when it is not yet excluded in this round, can take a discount, is
            // not already under this promotion, meets the X condition, and its current promotion
            // can be replaced.
            return !exclusionList.Contains(l.Tag) && l.CanHaveDiscount && l.PromotionActive != this && MeetConditionX(l.Product) && CanReplacePromotion(l.PromotionActive);
        }

        /// <summary>
        /// A Priority of 0 on the other promotion always lets it be replaced. A promotion with
        /// Priority 0 or less can never replace one that has a priority. Otherwise it can replace
        /// only promotions whose Priority is equal to or higher than its own.
        /// </summary>
        public bool CanReplacePromotion(Promotion otherPromotion)
        {
            // protection against nul result
            if (otherPromotion == null)
                return true;

            if (otherPromotion.Priority == 0)
                return true;

            if (Priority <= 0)
                return false;

            if (otherPromotion.Priority < Priority)
                return false;

            return true;
        }

        /// <summary>
        /// Applies the article of choice at.
        /// Tag the article on line as XPerY.
        /// </summary>
        /// <param name="internetOrder">The order.</param>
        public bool ApplyArticleOfChoice(InternetOrder internetOrder)
        {
            // Only one unit is taken, the most expensive eligible one; GetXItem splits it off its
            // line when that line has more than one unit.
            List<OrderLine> orderLines = GetXItem(
                                                    internetOrder.Lines
                                                        .Where(l => l.CanHaveDiscount && l.PromotionActive != this && MeetConditionX(l.Product))
                                                        .OrderByDescending((OrderLine p) => p.UnitPrice),
                                                    1,
                                                    internetOrder);
            if (orderLines != null)
            {
                var orderLine = orderLines.First();

                // The percentage is compared as a fraction, since PromotionDiscountPercentage is a
                // 0–1 share and PromoRebatePercentage is 0–100.
                if (orderLine.PromotionDiscountPercentage < PromoRebatePercentage / 100)
                {
                    orderLine.PromotionActive = this;
                    orderLine.PromotionGroupDiscountPercentage = PromoRebatePercentage / 100.0M;

                    orderLine.DiscountCalculated = orderLine.Quantity * orderLine.UnitPrice * (PromoRebatePercentage / 100);
                    orderLine.PromotionGroup = Guid.NewGuid();

                    return true;
                }
            }
            return false;
        }

        private static void DisbandGroup(IEnumerable<OrderLine> group, InternetOrder internetOrder)
        {
            // Each promotion group touched by the new selection is broken up across the whole
            // order, including lines outside the selection, so none of them keep a share of a
            // group rebate that no longer exists.
            foreach (var groupToDisband in group.Select(l => l.PromotionGroup).Where(g => g != Guid.Empty).Distinct())
            {
                foreach (var orderLine in internetOrder.Lines.Where(l => l.PromotionGroup == groupToDisband))
                {
                    orderLine.RemovePromotion();
                }
            }
        }

        public decimal RebatePourcentage(Product product)
        {
            if (!MeetConditionX(product))
                return 0;

            switch (Template)
            {
                case TemplateType.AmtXforW:
                    {
                        // The result is the discount expressed in unit prices. Example: Qty 3 at a
                        // price of 10 for a fixed 20 gives (30 − 20) / 10 = 1 unit free.
                        var normalPrice = Qty * product.Price;
                        var A = normalPrice;
                        var B = PromoRebateAmount;
                        var C = A - B;
                        return Util.SafeDivision(C, product.Price);
                    }

                case TemplateType.BuyAmtXandGetX:
                    {
                        // Example: Qty 2, Qty2 1, price 10, PromoRebateAmount 5 gives O15 = 30 and
                        // P15 = 25, so the result is 0.5 of a unit.
                        var O15 = (Qty + Qty2) * product.Price;
                        var P15 = Qty * product.Price + Qty2 * PromoRebateAmount;
                        return Util.SafeDivision(O15 - P15, product.Price);
                    }

                case TemplateType.BuyAmtXandGetY:
                    return .2M;

                case TemplateType.GroupVolume:
                    return PromoRebatePercentage / 100;

                default:
                    return 0;
            }
        }

        #endregion

        public static Promotion GetDefaultPromotionLiquidation()
        {
            return new Promotion
            {
                Template = TemplateType.PriceLiquidation,
                Id = IdPromotionLiquidation,
                OnlyProductInStock = true,
                InfoIcon = "cost3.png",
                NoPoints = true,
                NoFreeShipping = true,
                ApplyToEveryone = true,
                InfoLiquidation = true,

                DescriptionFr = "Prix Liquidation",
                DescriptionEn = "Liquidation price",

                DescriptionShortFr = Translation.GetText("PromotionLiquidation", true, "Liquidation"),
                DescriptionShortEn = Translation.GetText("PromotionLiquidation", false, "Liquidation"),
            };
        }

        public static Promotion Deserialize(byte[] data)
        {
            var poduct = Serializer.Deserialize<Promotion>(new MemoryStream(data));
            return poduct;
        }

        public override string ToString()
        {
            return Description;
        }

        private static Promotion _liquidation;

        public static Promotion Liquidation
        {
            get
            {
                if (_liquidation == null)
                    _liquidation = Cache(IdPromotionLiquidation);

                return _liquidation;
            }
        }
        #region LIST

        /// <summary>
        /// Determines whether [is displayed online] [the specified group IDs].
        /// </summary>
        /// <param name="order">The order.</param>
        /// <returns>
        ///   <c>true</c> if [is visible online] [the specified group IDs]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsVisibleOnline(InternetOrder order)
        {
            if (!ValidOnline && !VisibleOnlineIfInStoreOnly)
                return false;

            if (IsExpired())
                return false;

            if (!IsValidForPromoCode(order.PromoCodes))
                return false;

            if (IsFuture() && !IsVisibleOnlineBeforeDate)
                return false;

            if (!IsValidForGroup(order.GetIdGroups()))
                return false;

            return true;
        }

        public static string Render(IEnumerable<Promotion> lstPromo)
        {
            StringBuilder sb = new("<div id=divPromotionListing>");
            foreach (var promo in lstPromo)
            {
                if (promo != null)
                    sb.Append(promo.ToHtml());
            }
            sb.Append("</div>");
            return sb.ToString();
        }

        public string Url => new ProductListing(Db) { IdPromotion = Id }.ToUrl();

        /// <summary>
        /// Deleteds the expired promotion.
        /// </summary>
        /// <returns></returns>
        public static int DeletedExpiredPromotion()
        {
            int i = 0;
            // Promotions are deleted 15 months after their end date. Those with no end date,
            // including liquidations, are never deleted here.
            var allPromotionToDelete = FindAll().Where(p => p.InfoValidTo != DateTime.MinValue && p.InfoValidTo.AddMonths(15) < DateTime.Now).ToArray();

            foreach (var promotionToDelete in allPromotionToDelete)
            {
                promotionToDelete.Delete();
                i++;
            }

            return i;
        }

        public string ToHtml()
        {
            var builder = new StringBuilder("<table><tr>");

            builder.Append("<td><a href=\"" + Url + "\"><img style=\"height:32px; width:32px\" src=\"" + ImageUrl + "\" /></a></td>");

            builder.Append("<td class=PromotionItem><a href=\"" + Url + "\">"
                          + Description + "</a>");


            if (NotOnline)
                builder.Append("<div class='only-in-store'>" + Translation.GetText("PromotionInStoreOnly") + "</div>");
            else if (NotInStore)
                builder.Append("<div class='only-online'>" + Translation.GetText("PromotionOnlineOnly") + "</div>");
            if (IsDiscount)
            {
                if (IsFuture())
                { builder.Append($"<div class='promo-date range'>{string.Format(Translation.GetText("PromotionTimeframe"), UtilWeb.DateToString(InfoValidFrom),UtilWeb.DateToString(InfoValidTo))}</div>"); }
                else
                { builder.Append($"<div class='promo-date start'>{Translation.GetText("PromotionUntil")} {UtilWeb.DateToString(InfoValidTo)}</div>"); }
            }
            

            builder.Append("</td></tr></table>");
            return builder.ToString();
        }

        /// <summary>
        /// Era a list of integer returning the X categories that apply to this promo
        /// </summary>
        public IEnumerable<int> ConditionCategories => ConditionIdCategories;

        /// <summary>
        /// Era a list of integer returning the X product that apply to this promo
        /// </summary>
        public IEnumerable<int> ConditionProducts => ConditionIdProducts;

        /// <summary>
        /// Era a list of integer returning the Y categories that apply to this promo
        /// </summary>
        public IEnumerable<int> PromoCategories => PromoIdCategoriesY;

        /// <summary>
        /// Era a list of integer returning the Y product that apply to this promo
        /// </summary>
        public IEnumerable<int> PromoProducts => PromoIdProductsY;

        /// <summary>
        /// Gets the image URL (png).
        /// </summary>
        /// <value>
        /// The image URL.
        /// </value>
        public string ImageUrl
        {
            get
            {
                if (IdImage != 0)
                    return PhotoExt.GetPictureUrl(Settings, IdImage);
                return "/images/pos/PromoIcon/" + InfoIcon;
            }
        }

        public ISettings Settings { get; } = Pos.Shared.Settings.Current;

        #endregion    

        #region Promotion storage/DB methods

        public const string SqlTable = "Promotions";

        private static ConcurrentDictionary<int, Promotion> _promotions;

        public static decimal FreeShipping;

        public static Promotion Cache(int idPromo)
        {
            return Util.GetValueOrDefault(_All, idPromo);
        }

        public static IEnumerable<Promotion> FindAll()
        {
            return _All.Values;
        }

        private static ConcurrentDictionary<int, Promotion> _All
        {
            get
            {
                // The cache is filled from SQL on first access, and the shipping threshold is
                // worked out right after loading.
                if (_promotions == null)
                {
                    var promotions = new ConcurrentDictionary<int, Promotion>();

                    using (var scn = WebSite.Sql.GetConnection())
                    {
                        using (var cmd = new SqlCommand("select data from Promotions", scn))
                        {
                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    if (!(reader[0] is byte[] data)) continue;
                                    var promo = Deserialize(data);
                                    promotions[promo.Id] = promo;
                                }
                            }
                        }
                    }

                    _promotions = promotions;
                    CalculateBasePromotionForShipping();
                }

                return _promotions;
            }
        }

        private static void CalculateBasePromotionForShipping()
        {
            if (_promotions == null) return;
            FreeShipping =
                _promotions.Values.FirstOrDefault(
                    p => p.Template == TemplateType.Shipping && p.IsValid(null, false, true, DateTime.Today, null, Transaction.DefautTax, decimal.MaxValue, decimal.MaxValue))?.ConditionTotal ??
                0;
        }

        public void Save()
        {
            // New promotion, insert it first for id number default value
            if (Id == 0)
            {
                // A new promotion first gets a row with null data so SQL Server assigns the id.
                // The update below then stores the serialized object under that id.
                Id = WebSite.Sql.DbNullToInt(WebSite.Sql.ExectScalar("insert into Promotions (data) values (null); select @@identity;"));
            }
            using (var scn = WebSite.Sql.GetConnection())
            {
                using (var cmd = new SqlCommand("update " + SqlTable + " set data = @pData where id = " + Id, scn))
                {
                    cmd.Parameters.Add("@pData", System.Data.SqlDbType.VarBinary).Value = Serialized();
                    cmd.ExecuteNonQuery();
                }
            }

            // The cached copy and CacheVersion are updated, and the change is broadcast, so other
            // parts of the system pick up the new definition.
            if (_promotions != null)
                _promotions[Id] = this;

            CalculateBasePromotionForShipping();

            CacheVersion++; // Increment version
            WebSite.CommunicationServer.Current.Broadcast(this);

            if (Id == IdPromotionLiquidation)
                _liquidation = this;

            Db.RaiseOnPromotionChanged();
        }

        public void Delete()
        {
            IsDeleted = true;
            WebSite.Deleted<Promotion>.DeleteObject(this);
            WebSite.Sql.ExectSql("delete from " + SqlTable + " where id = " + Id);

            _promotions?.TryRemove(Id, out _);
            CacheVersion++; // Increment version
        }

        public static void Add(Promotion p)
        {
            _All[p.Id] = p;
        }

        public static bool AutoCreateLiquidationPromotion()
        {
            // Promotion Liquidation
            if (WebSite.Sql.DbNullToInt(WebSite.Sql.ExectScalar(string.Format("select id from {0} where id = {1}", SqlTable, IdPromotionLiquidation))) == 0)
            {
                var promotion = GetDefaultPromotionLiquidation();
                // IDENTITY_INSERT lets the fixed id −1 be inserted; Save then finds Id non-zero
                // and only runs the update.
                WebSite.Sql.ExectScalar(String.Format("SET IDENTITY_INSERT {0} ON; insert into {1} (Id) values ({2})", SqlTable, SqlTable, promotion.Id));
                promotion.Save();
                return true;
            }

            return false;
        }

        public bool IsExpired()
        {
            // Liquidation and permanent promotions never expire and are never in the future.
            // IsExpired compares against today's date, while IsFuture compares against the current
            // time.
            if (IsLiquidation || IsPermanent)
                return false;

            return InfoValidTo < DateTime.Today;
        }

        public bool IsFuture()
        {
            if (IsLiquidation || IsPermanent)
                return false;

            return InfoValidFrom > DateTime.Now;
        }

        #endregion
    }
}
