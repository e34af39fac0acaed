namespace Pos.Shared
{
    /// <summary>
    /// Holds the matched single-item and group promotions with their percentages; either side may
    /// be null, and the flags below check each side independently.
    /// </summary>
    public struct PromotionPercentage
    {
        public decimal SinglePercentage { get; set; }
        public Promotion SinglePromo { get; set; }
        public decimal SinglePrice { get; set; }


        public decimal GroupPercentage { get; set; }
        public Promotion GroupPromo { get; set; }


        public bool IsDicount
        {
            get
            {
                return (SinglePromo != null && SinglePromo.IsDiscount) || (GroupPromo != null && GroupPromo.IsDiscount);
            }
        }

        public bool IsLiquidation
        {
            get
            {
                return (SinglePromo != null && SinglePromo.IsLiquidation) || (GroupPromo != null && GroupPromo.IsLiquidation);
            }
        }

        public bool IsPromo(Promotion promo)
        {
            return promo != null && IsPromo(promo.Id);
        }
        /// <summary>
        /// Id 0 never matches, so an unsaved promotion is never reported as applied even if one
        /// side also has id 0.
        /// </summary>
        public bool IsPromo(int idPromo)
        {
            return idPromo != 0 &&    ((SinglePromo != null && SinglePromo.Id == idPromo) || (GroupPromo != null && GroupPromo.Id == idPromo)); 

        }
    }
}
