namespace Pos.Shared
{
    /// <summary>
    /// State of a web order (stored as its number in the internetorder table). The names the
    /// program gives to the cart being filled share one value, as do those of a paid order.
    /// </summary>
    public enum InternetOrderStatus
    {
        /// <summary>
        /// Every status (a search criterion only).
        /// </summary>
        ALL = -1,

        /// <summary>
        /// The customer's cart, not paid yet.
        /// </summary>
        Initial = 0,
        Initialized = Initial,
        CurrentCart = Initial,
        Cart = Initial,
        Open = Initial,
        InProgress = Initial,
        EnCours = Initial,

        /// <summary>
        /// Paid (or confirmed): the order became a transaction.
        /// </summary>
        Completed = 1,
        Payed = Completed,
        Approved = Completed,
        Confirmed = Completed,

        Cancelled = 2,

        /// <summary>
        /// Ready / handed to the customer.
        /// </summary>
        Delivered = 3,
    }
}
