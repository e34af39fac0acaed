using Pos.Shared;

namespace Oblelor.Database
{
    /// <summary>
    /// Price of a product within an order (promotions of the order applied).
    /// </summary>
    public class CachingPrice
    {
        /// <summary>
        /// Computed for each call: the price depends on the whole content of the order, which
        /// changes while the cart is edited.
        /// </summary>
        public decimal GetPrice(Product product, InternetOrder order)
        {
            return order.GetPriceAndPromotionOf(product)?.Price ?? 0;
        }
    }
}
