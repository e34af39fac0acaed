using System;
using System.Collections.Generic;
using System.Web;
using Oblelor;
using Oblelor.Api;
using static Oblelor.GlobalDb;
using Pos.Shared;
using Db = Pos.Shared.Db;
using POS = Oblelor.GlobalDb.POS;

namespace WebSite.Admin.Api
{
    /// <summary>
    /// Return all gift cards with a balance
    /// </summary>
    public class AdminGiftCardsHandler: Oblelor.Admin.Api.AdminApiBaseJson<Oblelor.Api.Nothing, IEnumerable<GiftCardSummary>>
    {
        public const string Url = "admin/api/giftcards";

        public override string HandlerPath { get => Url; }

        public AdminGiftCardsHandler() : base(Permission.GiftCard, Url)
        {
        }

        public override IEnumerable<GiftCardSummary> Process(Oblelor.Api.Nothing input)
        {
            // Transactions are folded into one summary per card number.
            var cards = new Dictionary<string, GiftCardSummary>();

            foreach (var t in GiftTransaction.FindActiveCards())
            {
                GiftCardSummary card;
                if (!cards.TryGetValue(t.Number, out card))
                {
                    card = new GiftCardSummary();
                    card.Number = t.Number;
                    cards[card.Number] = card;
                }
                // The first non-zero customer id seen for a card is kept.
                if (card.IdCustomer == 0 && t.IdCustomer != 0) card.IdCustomer = t.IdCustomer;
                // Balance sums every amount. The Last* fields take the values of the last
                // transaction enumerated, so they follow the order FindActiveCards returns.
                card.Balance += t.Amount;
                card.LastDate = t.Date;
                card.LastAmount = t.Amount;
                card.LastTransaction = t.IdTransaction;
            }

            // Remove cards without amount (after a deletion)
            var todelete = new List<string>();
            // Only cards whose balance sums to exactly 0 are dropped, for example +50 then -50.
            // Negative balances stay.
            foreach (var i in cards)
                if (i.Value.Balance == 0)
                    todelete.Add(i.Key);
            // Removal runs in a second pass because removing while enumerating a Dictionary
            // throws.
            foreach (var i in todelete)
                cards.Remove(i);

            // Fill gaps
            foreach (var i in cards)
            {
                // Customer has been given?
                var cust = Db.Customers.Get(i.Value.IdCustomer);
                // A known customer supplies name and phone. An unknown non-zero id shows as "#id".
                // Id 0 leaves both empty.
                if (cust != null)
                {
                    i.Value.CustomerName = cust.Name;
                    i.Value.CustomerPhone = cust.Phone;
                }
                else if (i.Value.IdCustomer != 0)
                {
                    i.Value.CustomerName = string.Format("#{0}", i.Value.IdCustomer);
                }

                // WebUrl
                if (i.Value.LastTransaction != 0)
                {
                    i.Value.WebUrl = Util.GetWebUrl(i.Value.LastTransaction);
                }
            }

            // The cards are returned in no guaranteed order.
            return cards.Values;
        }
    }

    public class GiftCardSummary
    {
        public string Number;
        public string CustomerName;
        public string CustomerPhone;
        public decimal Balance;
        public decimal LastAmount;
        public DateTime LastDate;
        public int LastTransaction;
        public string WebUrl;
        public int IdCustomer;
    }
}
