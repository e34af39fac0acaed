using System;
using System.Collections.Generic;
using System.Linq;
using Oblelor;
using ProtoBuf;

namespace Pos.Shared
{
    /// <summary>
    /// How a transaction (or a web order, or a sales summary) was paid: the amount of each
    /// payment method, the gift cards used and those sold to activate, the approved card
    /// transactions and the points redeemed.
    /// </summary>
    [ProtoContract]
    public class Payments
    {
        [ProtoMember(1)] public Dictionary<PaymentMethod, decimal> Amounts { get; set; } = new Dictionary<PaymentMethod, decimal>();

        [ProtoMember(2)] List<GiftAmount> _giftCards;

        [ProtoMember(3)] List<GiftCardInfo> _giftToActivate;

        [ProtoMember(4)] public List<SaleResponse> ApprovedTransactions { get; set; }

        /// <summary>
        /// Points (stamps) the customer redeems.
        /// </summary>
        [ProtoMember(5)] public int? Stamps { get; set; }

        /// <summary>
        /// Gift cards used to pay, with the amount taken from each.
        /// </summary>
        public IEnumerable<GiftAmount> GiftCards => _giftCards;

        /// <summary>
        /// Gift cards sold, to activate once the sale is saved.
        /// </summary>
        public IEnumerable<GiftCardInfo> GiftToActivate
        {
            get => _giftToActivate;
            set => _giftToActivate = value as List<GiftCardInfo> ?? value?.ToList();
        }

        /// <summary>
        /// Pays an amount with a gift card: counted with the gift card payments.
        /// </summary>
        public void AddGiftCard(string number, decimal amount)
        {
            if (_giftCards == null) _giftCards = new List<GiftAmount>();
            _giftCards.Add(new GiftAmount { Number = number, Amount = amount });
            Add(PaymentMethod.GiftCard, amount);
        }

        public decimal Get(PaymentMethod method)
        {
            return Amounts != null && Amounts.TryGetValue(method, out var amount) ? amount : 0m;
        }

        public void Set(PaymentMethod method, decimal amount)
        {
            if (Amounts == null) Amounts = new Dictionary<PaymentMethod, decimal>();
            Amounts[method] = amount;
        }

        void Add(PaymentMethod method, decimal amount)
        {
            Set(method, Get(method) + amount);
        }

        /// <summary>
        /// Sum of every payment method.
        /// </summary>
        public decimal Total => Amounts?.Values.Sum() ?? 0m;

        /// <summary>
        /// The payments of both, added together (for summaries).
        /// </summary>
        public static Payments operator +(Payments a, Payments b)
        {
            if (a == null) return b;
            if (b == null) return a;
            var result = new Payments();
            foreach (var p in new[] { a, b })
            {
                if (p.Amounts != null)
                    foreach (var kv in p.Amounts)
                        result.Add(kv.Key, kv.Value);
                if (p._giftCards != null)
                    (result._giftCards ?? (result._giftCards = new List<GiftAmount>())).AddRange(p._giftCards);
                if (p._giftToActivate != null)
                    (result._giftToActivate ?? (result._giftToActivate = new List<GiftCardInfo>())).AddRange(p._giftToActivate);
                if (p.ApprovedTransactions != null)
                    (result.ApprovedTransactions ?? (result.ApprovedTransactions = new List<SaleResponse>())).AddRange(p.ApprovedTransactions);
                if (p.Stamps.HasValue)
                    result.Stamps = (result.Stamps ?? 0) + p.Stamps.Value;
            }
            return result;
        }
    }

    /// <summary>
    /// An amount paid with a gift card.
    /// </summary>
    [ProtoContract]
    public class GiftAmount
    {
        [ProtoMember(1)] public string Number { get; set; }
        [ProtoMember(2)] public decimal Amount { get; set; }
    }

    /// <summary>
    /// Answer of a payment gateway to a sale.
    /// </summary>
    [ProtoContract]
    public class SaleResponse
    {
        [ProtoMember(1)] public bool Approved { get; set; }
        [ProtoMember(2)] public decimal TotalAmount { get; set; }
        [ProtoMember(3)] public OnlineCardValidation OnlineCardValidation { get; set; }

        /// <summary>
        /// Message of the gateway (the card validation's when there is one).
        /// </summary>
        [ProtoMember(4)] public string Message { get; set; }

        public string Msg => OnlineCardValidation?.Message ?? Message;
    }

    /// <summary>
    /// Result of a card payment online: approval, codes and the checks of the card (CVD,
    /// address, 3-D Secure).
    /// </summary>
    [ProtoContract]
    public class OnlineCardValidation
    {
        [ProtoMember(1)] public bool IsApproved { get; set; }
        [ProtoMember(2)] public string ApprovalCode { get; set; }
        [ProtoMember(3)] public int AuthCode { get; set; }
        [ProtoMember(4)] public int ResponseCode { get; set; }
        [ProtoMember(5)] public string Message { get; set; }
        [ProtoMember(6)] public bool IsCVDValid { get; set; }
        [ProtoMember(7)] public bool IsAddressValid { get; set; }
        [ProtoMember(8)] public bool IsPostalCodeValid { get; set; }
        [ProtoMember(9)] public bool Is3DSecure { get; set; }
        [ProtoMember(10)] public int RiskThreshold { get; set; }

        /// <summary>
        /// Last digits of the card number.
        /// </summary>
        [ProtoMember(11)] public string LastDigit { get; set; }
    }
}
