namespace Pos.Shared
{
    /// <summary>
    /// How an order gets to the customer (stored as its number with the orders and transactions),
    /// and what a store offers. Names given to the same way in different parts of the program share
    /// one value.
    /// </summary>
    public enum DeliveryOption
    {
        Undefined = 0,
        None = Undefined,

        PickupInStore = 1,
        InStore = PickupInStore,
        Instore = PickupInStore,
        ToPickUp = PickupInStore,
        StorePickup = PickupInStore,

        ShippedByMail = 2,
        ShipByMail = ShippedByMail,
        Shipped = ShippedByMail,
        Shipping = ShippedByMail,
        ToAddress = ShippedByMail,

        /// <summary>
        /// Shipped with a carrier (express).
        /// </summary>
        Carrier = 3,
        ShippingExpress = Carrier,

        /// <summary>
        /// Delivered by the store itself.
        /// </summary>
        Local = 4,
        LocalDelivery = Local,
        CartLocalDelivery = Local,
        ToLocalDelivery = Local,

        /// <summary>
        /// Picked up at one of the drop locations.
        /// </summary>
        DropLocations = 5,
        DropLocation = DropLocations,
        Drop = DropLocations,
        ToDrop = DropLocations,
        ToDripDispatch = DropLocations,

        /// <summary>
        /// A cart whose customer may still pick up in store (not chosen yet).
        /// </summary>
        PickupInStoreAllowed = 6,

        CashAndCarry = 7,

        // What a store offers.
        Pickup = 8,
        Shop = 9,
        MailShop = 10,
        MailPickup = 11,

        PickupCurbside = 12,
        ShipToStore = 13,

        /// <summary>
        /// Sent from one store to another.
        /// </summary>
        Transfer = 14,

        ShipDay = 15,
        Eat = 16,
        Delivery = 17,
        DeliveryPlanned = 18,
    }
}
