using System;

namespace WebSite
{
    /// <summary>
    /// Represents a type of communication.
    /// Currenlty used as a filter to build communications tasks.
    /// </summary>
    public enum CommunicationType
    {
        /// <summary>
        /// A task to retrieve the list of new online customers within the given time frame
        /// </summary>
        NewOnlineCustomer = 1,

        /// <summary>
        /// A task to retrieve the list of new instore customers within the given timeframe
        /// </summary>
        NewInStoreCustomer = 2,

        /// <summary>
        /// A task to retrieve the list of new customers that have subscribed to the store newsletters.
        /// </summary>
        NewCustomerSubscribeNewsletter = 3,

        /// <summary>
        /// A task to retrieve the list of price changed products.
        /// </summary>
        PriceChange = 4,

        /// <summary>
        /// A task to retrieve the list of products that have been restocked.
        /// </summary>
        Restock = 5,

        /// <summary>
        /// A task to retrieve the list of products that are promoted within the given timeframe.
        /// </summary>
        ProductAnnoucement = 6,

        /// <summary>
        /// A task to retrieve the list of new gift list posted within the given timeframe.
        /// </summary>
        NewGiftList = 7,

        /// <summary>
        /// A task sent when a customer request a new password (without knowing its current one).
        /// </summary>
        LostPassword = 8,

        /// <summary>
        /// Obsolete turns any use into a compiler warning, and keeping the member stops 9 from
        /// being assigned to something else.
        /// </summary>
        [Obsolete]
        AccesD = 9,

        /// <summary>
        /// A task sent when a customer got promotions (promotion) linked to its customer type.
        /// </summary>
        Promotion = 10,

        /// <summary>
        /// A task sent when a supplier request a new password (without knowing its current one).
        /// </summary>
        SupplierPassword = 11,

        /// <summary>
        /// A task sent when a customer abandon his cart.
        /// </summary>
        AbandonCart = 12,

        GiftCard = 13,

        /// <summary>
        /// Values are explicit and not in declaration order: GiftCardPdf is 23 while
        /// PromotionOnCart below is 14, so choose a new member's number by checking every value
        /// here, not by its position.
        /// </summary>
        GiftCardPdf = 23,
        /// <summary>
        /// A task sent when a customer (promotion) is linked to cart.
        /// </summary>
        PromotionOnCart = 14,
    }

}
