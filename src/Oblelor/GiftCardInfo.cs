using System;
using ProtoBuf;

namespace Oblelor
{
    /// <summary>
    /// A gift card: the one sold in a transaction (to activate, with its dedication) or the state
    /// of an existing card read from the gift table. Saved inside transactions and order lines.
    /// </summary>
    [ProtoContract]
    public class GiftCardInfo
    {
        static readonly Random _random = new Random();

        /// <summary>
        /// A new card gets a random number of the web range (208 and eight digits).
        /// </summary>
        public GiftCardInfo()
        {
            lock (_random)
                Number = "208" + _random.Next(0, 100000000).ToString("00000000");
        }

        [ProtoMember(1)] public string Number { get; set; }
        [ProtoMember(2)] public decimal Amount { get; set; }
        [ProtoMember(3)] public decimal Balance { get; set; }
        [ProtoMember(4)] public DateTime DatePurchase { get; set; }
        [ProtoMember(5)] public DateTime? ValidFrom { get; set; }
        [ProtoMember(6)] public DateTime? ValidTo { get; set; }
        [ProtoMember(7)] public string From { get; set; }
        [ProtoMember(8)] public string To { get; set; }
        [ProtoMember(9)] public string Message { get; set; }

        /// <summary>
        /// Usable from ValidFrom (any time when not set).
        /// </summary>
        public bool IsActive => !ValidFrom.HasValue || ValidFrom.Value <= DateTime.Now;

        /// <summary>
        /// Expired after the whole ValidTo day (not set: null, or DateTime.MinValue as the Gift rows read it).
        /// </summary>
        public bool IsExpired => ValidTo.HasValue && ValidTo.Value != DateTime.MinValue && ValidTo.Value.Date < DateTime.Today;

        public override string ToString() => Number;
    }
}
