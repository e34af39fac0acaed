using System;
using System.Collections.Generic;

namespace Oblelor.GiftCards
{
    /// <summary>
    /// A gift card with its balance summed over the gift table rows (sent as JSON to the till).
    /// </summary>
    public class GiftCardActive
    {
        public string Number { get; set; }
        public decimal Balance { get; set; }
        public decimal BalanceInit { get; set; }
        public DateTime DateCreated { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public int IdCustomer { get; set; }
        public int IdPos { get; set; }
        public int IdStore { get; set; }
        public int NbTransactions { get; set; }
        public List<int> IdTransactions { get; set; } = new List<int>();

        /// <summary>
        /// A card with money left that is not expired (a DateTo not set never expires).
        /// </summary>
        public bool IsActive => Balance > 0 && (DateTo == DateTime.MinValue || DateTo.Date >= DateTime.Today);
    }

    /// <summary>
    /// Asks the list of the active gift cards; it has no criteria.
    /// </summary>
    public class GiftCardListingRequest
    {
    }

    public class GiftCardListingResult
    {
        public IEnumerable<GiftCardActive> Cards { get; set; }
    }
}
