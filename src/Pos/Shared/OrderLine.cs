using Oblelor;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
namespace Pos.Shared
{
    /// <summary>
    /// One product line of an order. Many getters reload the product through DatabaseInterface on
    /// every call, so Product may be null for an unknown IdProduct.
    /// </summary>
    [DataContract]
    public class OrderLine
    {
        [DataMember(Order = 24)]
        Guid _tag;

        [DataMember(Order = 2)]
        public int IdProduct { get; set; }

        private decimal _quantity;

        [DataMember(Order = 3)]
        public decimal Quantity
        {
            get { return _quantity; }
            // Quantity keeps four decimals, e.g. 1.23456 becomes 1.2346.
            set { _quantity = Math.Round(value, 4); }
        }

        [DataMember(Order = 4)]
        public DateTime DateAdded { get; set; }

        [DataMember(Order = 5)]
        public bool Reserved { get; set; }

        public bool IsBo { get { return !Reserved; } }

        [DataMember(Order = 6, EmitDefaultValue = false)]
        public int StampMultiplier { get; set; }

        [DataMember(Order = 14)]
        public int? StampMultiplierManual { get; set; }

        public int StampMultiplierEffective { get { return StampMultiplierManual.HasValue ? StampMultiplierManual.Value : (NoPoints ? 0 : StampMultiplier); } }

        [DataMember(Order = 9)]
        decimal? _discountManual;

        public decimal? DiscountManual
        {
            get { return _discountManual; }
            set
            {
                if (!value.HasValue)
                {
                    this._discountManual = null;
                }
                else
                {
                    // A manual discount on a product that cannot have a rebate is silently ignored
                    // and the previous value stays.
                    if (DatabaseInterface.LoadProduct(this.IdProduct)?.CannotHaveRebate ?? false) return;

                    this._discountManual = Math.Round(value.Value, 2);
                }
            }
        }

        public decimal? DiscountManualDisplay
        {
            get
            {
                // Display values add tax when the shop shows prices with taxes; the stored value
                // stays before tax.
                if (Settings.Current.PriceIncludeTaxes)
                    return Tax.AddTax(DiscountManual);
                else
                    return DiscountManual;
            }
            set
            {
                if (Settings.Current.PriceIncludeTaxes && value.HasValue)
                    DiscountManual = Tax.RemoveTax(value);
                else
                    DiscountManual = value;
            }
        }

        [DataMember(Order = 10)]
        public string TitleOverride { get; set; }

        [DataMember(Order = 11)]
        decimal? _unitPriceOverrided;

        public decimal? UnitPriceOverrided
        {
            get { return _unitPriceOverrided; }
            set
            {
                // Negative-price products always store a negative override, e.g. 5 becomes -5.
                if (value > 0 && (this.Product?.IsNegativePrice ?? false))
                    value = -value;

                this._unitPriceOverrided = value;
            }
        }
        public decimal? UnitPriceOverridedDisplay
        {
            get
            {
                if (Settings.Current.PriceIncludeTaxes)
                    return Tax.AddTax(UnitPriceOverrided);
                else
                    return UnitPriceOverrided;
            }
            set
            {
                if (Settings.Current.PriceIncludeTaxes && value.HasValue)
                    UnitPriceOverrided = Tax.RemoveTax(value);
                else
                    UnitPriceOverrided = value;
            }
        }

        [DataMember(Order = 13)]
        public string PromotionalCodeUsed { get; set; }

        [DataMember(Order = 15)]
        public List<GiftCardInfo> GiftsToActivate { get; set; }

        [DataMember(Order = 16)]
        public bool WasInStockAtTimeOfOrder { get; set; }

        [DataMember(Order = 17)]
        public bool NoPointsOverride { get; set; }

        [DataMember(Order = 18)]
        public string Employee { get; set; }

        [DataMember(Order = 28)]
        public Dictionary<int, string> Specifications { get; set; }



        [JsonProperty]
        public decimal UnitPrice
        {
            get
            {
                if (!this.UnitPriceOverrided.HasValue)
                {
                    // Barcode-prefix products counted by enumeration, or an unknown product, use
                    // the flat price instead of the quantity-based price.
                    if (this.Product == null || (this.Product.IsBarcodePrefix && this.Product.CountByEnumeration))
                        return this.Product?.Price ?? 0;
                    return this.Product.GetPrice(this.Quantity);
                }
                return this.UnitPriceOverrided.Value;
            }
        }

        public decimal UnitPriceDisplay
        {
            get
            {
                if (Settings.Current.PriceIncludeTaxes)
                    return Tax.AddTax(UnitPrice);
                else
                    return UnitPrice;
            }
        }

        [JsonProperty]
        public string Title
        {
            get { return this.GetTitle(); }
        }

        public string GetTitle(string lang = null)
        {
            if (this.TitleOverride != null)
                return this.TitleOverride;
            return this.Product?.GetTitleFull(lang);
        }

        [JsonProperty]
        public decimal Discount
        {
            // A manual discount, even zero, takes precedence over the calculated one.
            get { return this.DiscountManual ?? this.DiscountCalculated; }
        }

        [JsonProperty]
        public decimal SubTotal
        {
            // E.g. 3 at 9.99 with a 2.00 discount gives 27.97.
            get { return Math.Round(this.Quantity * this.UnitPrice - this.Discount, 2); }
        }

        public bool HasSubItems(InternetOrder context)
        {
            if (context.DisableSubItems)
                return false;

            // Sub-items are only priced for web orders still in progress.
            return context.Status == InternetOrderStatus.EnCours && context.SourceWeb && !context.DisableSubItems && this.Product != null && !this.Product.IsCreation && this.Product.SubItems != null;
        }

        public decimal GetSubTotalIncludingSubItems(InternetOrder context)
        {
            decimal total = SubTotal;

            if (HasSubItems(context))
            {
                if (this.Product != null)
                    foreach (var si in this.Product.SubItems)
                    {
                        int id = si.Key;
                        decimal q = si.Value;
                        // The null-coalescing operator binds after the multiplication, so an
                        // unknown sub-item product contributes 0.
                        total += this.Quantity * q * DatabaseInterface.LoadProduct(id)?.Price ?? 0;
                    }
            }


            return total;
        }

        public decimal SubTotalDisplay
        {
            get
            {
                if (Settings.Current.PriceIncludeTaxes)
                    return Tax.AddTax(SubTotal);
                else
                    return SubTotal;
            }
        }

        public Product Product
        {
            get
            {
                return DatabaseInterface.LoadProduct(this.IdProduct);
            }
        }
        public bool CanHaveDiscount
        {
            get
            {
                return this.Quantity > 0 &&
                    UnitPrice > 0 &&
                    (!this.UnitPriceOverrided.HasValue || (this.Product?.IsBarcodePrefix ?? false)) &&
                    !this.DiscountManual.HasValue &&
                    this.Product.CanHaveRebate;
            }
        }
        public bool NoPoints
        {
            get
            {
                return this.NoPointsOverride ||
                    this.Product == null || !this.Product.CanGetPoint ||
                    (this.PromotionActive != null && this.PromotionActive.NoPoints) ||
                    (DatabaseInterface.PointsNotGivenIfAnyRebate && this.Discount != 0);
            }
        }
        public bool NoFreeShipping
        {
            get
            {
                return this.Product == null ||
                    !this.Product.CanGetFreeShipping ||
                    (this.PromotionActive != null && this.PromotionActive.NoFreeShipping);
            }
        }

        public decimal GetUnitPrice()
        {
            return this.UnitPrice;
        }

        /// <summary>
        /// A missing tag is generated lazily on first read and then kept.
        /// </summary>
        public Guid Tag
        {
            get
            {
                if (this._tag == Guid.Empty)
                    this._tag = Guid.NewGuid();
                return this._tag;
            }
            set
            {
                this._tag = value;
            }
        }
        public Promotion PromotionActive { get; set; }
        public Promotion PromotionPoints { get; set; }

        [DataMember(Order = 20)]
        public decimal DiscountCalculated
        {
            get { return _discountCalculated; }
            set { _discountCalculated = Math.Round(value, 2); }
        }

        [DataMember(Order = 21, EmitDefaultValue = false)]
        public Guid PromotionGroup { get; set; }

        [DataMember(Order = 22, EmitDefaultValue = false)]
        public decimal PromotionGroupDiscountPercentage { get; set; }

        public decimal PromotionDiscountPercentage
        {
            // Group percentage is a fraction, so DiscountPercentage, which is in percent, is
            // divided by 100 to match.
            get { return this.PromotionGroupDiscountPercentage != 0 ? this.PromotionGroupDiscountPercentage : this.DiscountPercentage / 100; }
        }

        decimal _discountCalculated;
        public decimal DiscountPercentage
        {
            get
            {
                if (this.DiscountCalculated == 0)
                    return 0;

                decimal total = this.Quantity * this.UnitPrice;

                if (total <= 0)
                    return 0;

                // E.g. a 5.00 discount on 2 at 25.00 gives 10 percent.
                return (this.DiscountCalculated / total) * 100;
            }
        }

        [DataMember(Order = 23, EmitDefaultValue = false)]
        public int IdCustomerWishlist { get; set; }

        [DataMember(Order = 25, EmitDefaultValue = false)]
        public string Line2 { get; set; }

        public void RemovePromotion()
        {
            this.PromotionActive = null;
            this.DiscountCalculated = 0;
            this.PromotionGroupDiscountPercentage = 0;
            this.PromotionGroup = Guid.Empty;
        }

        /// <summary>
        /// Duplique l'objet en changeant son GUID
        /// </summary>
        /// <returns></returns>
        public OrderLine Clone()
        {
            // The copy gets a new tag and no promotion, so it is not treated as the same line or
            // part of the same promotion group.
            OrderLine clone = Util.Clone<OrderLine>(this);
            clone._tag = Guid.NewGuid();
            clone.RemovePromotion();
            return clone;
        }

        /// <summary>
        /// Picks the promotion with the highest multiplier this line qualifies for; lines without
        /// points get multiplier 0 and value 0. The manual multiplier, when set, replaces the
        /// computed one in the result.
        /// </summary>
        public decimal ComputePointsValue(IEnumerable<Promotion> promotions)
        {
            this.PromotionPoints = null;
            this.StampMultiplier = 0;
            if (this.NoPoints)
                return 0;
            this.StampMultiplier = 1;

            foreach (Promotion p in promotions)
                if (p.Qty > StampMultiplier)
                {
                    if (p.HasXCondition)
                    {
                        if (p.MeetConditionX(this.Product))
                        {
                            this.StampMultiplier = p.Qty;
                            this.PromotionPoints = p;
                        }
                    }
                    else
                    {
                        this.StampMultiplier = p.Qty;
                        this.PromotionPoints = p;
                    }
                }

            return this.SubTotal * StampMultiplierEffective;
        }
        public static int ValueToPoints(decimal valueThatGrantPoint)
        {
            // Negative values round toward zero too, so refunds take back whole units only. E.g.
            // with every 10 giving 1 point, 25 gives 2 units and -25 gives -2.
            decimal v = Util.SafeDivision(valueThatGrantPoint, DatabaseInterface.ReceivePointsEvery);
            int mult;
            if (valueThatGrantPoint < 0)
            {
                // Values outside the int range return 0 points instead of overflowing the cast.
                if (valueThatGrantPoint < Int32.MinValue) 
                    return 0;
                mult = (int)Math.Ceiling(v);
            }
            else
            {
                if (valueThatGrantPoint > Int32.MaxValue)
                    return 0;
                mult = (int)Math.Floor(v);
            }
            return DatabaseInterface.ReceivePoints * mult;
        }
        [DataMember(Order = 26)]
        Tax _tax;

        Tax T
        {
            get
            {
                // Line tax is cached on first use and serialized, so later tax code changes on the
                // product do not affect the line.
                return this._tax ?? (this._tax = Tax.Cache(this.Product?.TaxCodeNotNull ?? Transaction.DefautTax));
            }
        }
        public void SetTaxCode(Tax tax)
        {
            this._tax = tax;
        }
        public int NbItems
        {
            get
            {
                var p = this.Product;
                // Unknown products count their rounded-up quantity; intangible products and
                // returns count 0; weighed products count as one item.
                if (p == null)
                    return (int)Math.Ceiling(Quantity);
                if (!p.IsTangible || Quantity < 0)
                    return 0;
                if (p.SaleByWeight)
                    return 1;
                return (int)Math.Ceiling(Quantity);
            }
        }


        public decimal Tax1(Tax orderTax, InternetOrder context)
        {
            if (orderTax == null)
                return 0;

            decimal tax = 0;
            // The line's own tax decides whether the tax applies, but the rate comes from the
            // order tax, in percent, rounded per line and per sub-item.
            if (T.Tax1 > 0)
                tax += Math.Round((orderTax.Tax1 * this.SubTotal) * 0.01m, 2);

            if (HasSubItems(context))
            {
                foreach (var si in this.Product.SubItems)
                {
                    var p = Pos.Shared.Product.Cache(si.Key);
                    if (p != null && p.GetTax().Tax1 > 0)
                        tax += Math.Round(orderTax.Tax1 * si.Value * this.Quantity * context.GetPriceOf(p) * 0.01m, 2);
                }
            }

            return tax;
        }
        public decimal Tax2(Tax orderTax, InternetOrder context)
        {
            if (orderTax == null)
                return 0;

            decimal tax = 0;
            if (T.Tax2 > 0)
                tax += Math.Round((orderTax.Tax2 * this.SubTotal) * 0.01m, 2);

            if (HasSubItems(context))
            {
                foreach (var si in this.Product.SubItems)
                {
                    var p = Pos.Shared.Product.Cache(si.Key);
                    if (p != null && p.GetTax().Tax2 > 0)
                        tax += Math.Round(orderTax.Tax2 * si.Value * this.Quantity * context.GetPriceOf(p) * 0.01m, 2);
                }
            }

            return tax;
        }

        public decimal PriceOriginal
        {
            get { return this.Product.Price; }
        }

        public string NotePrint { get; set; }


        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Throws when the product is unknown.
            sb.Append(String.Format("{0} @ {1}", this.Product, this.Product.Price));
            if (this.Quantity != 0)
                sb.Insert(0, string.Format("{0} ", this.Quantity));
            if (this.Discount != 0)
                sb.Append(String.Format(" - {0}", this.Discount));
            sb.Append(String.Format(" = {0}", this.SubTotal));
            // Adds the first four hex digits of the promotion group to tell groups apart.
            sb.Append(" 0x" + PromotionGroup.ToString().Substring(0, 4));
            return sb.ToString();
        }

    }

}
