namespace Oblelor.Gateway.Bambora
{
    /// <summary>
    /// Reference:
    /// https://dev.na.bambora.com/docs/references/payment_APIs/handling_errors/
    /// </summary>
    public enum BamboraErrorCode
    {
        /// <summary>
        /// 7 - Internal, Decline - Test Card.
        /// </summary>
        /// <remarks>
        /// Note: this error can occur only if you are using Bambora's test cards; you will never encounter it with "real" cards.
        /// </remarks>
        /// <description>
        /// The card is no longer in use/open (e.g. Name on Card DECLINE CARD).
        /// </description>
        DeclineTestCard = 7,

        /// <summary>
        /// 16 - Duplicate Approved.
        /// </summary>
        /// <description>
        /// Cardholder attempted to make duplicate purchase. The cardholder's bank has now declined this duplicate purchase.
        /// </description>
        DuplicateApproved = 16,

        /// <summary>
        /// 558 - External, Decline.
        /// </summary>
        /// <description>
        /// The card has been declined by the issuing bank.
        /// </description>
        Decline = 558,

        /// <summary>
        /// 694 - External, Decline - Expired.
        /// </summary>
        /// <description>
        /// The card is expired.
        /// </description>
        Expired = 694,

        /// <summary>
        /// 693 - External, Decline - Gateway.
        /// </summary>
        FirstDataDecline = 693,

        /// <summary>
        /// 695 - External, Decline - Gateway.
        /// </summary>
        FirstDataDecline2 = 695,
    }
}
