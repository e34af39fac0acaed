using ProtoBuf;
using System.IO;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Pos.Shared
{
    /// <summary>
    /// Snapshot sent to the point of sale: the last count, when other payments were last
    /// reconciled, and the transactions involved.
    /// </summary>
    [DataContract]
    public class CashierCountStatus

    {
        [DataMember(Order = 1)] public CashierCounts LastCashierCount;

        [DataMember(Order = 2)] public DateTime LastOtherPaymentReconcile;

        [DataMember(Order = 3)] public List<Transaction> Transactions;

        /// <summary>
        /// Returns null for a null or empty blob.
        /// </summary>
        public static CashierCountStatus Deserialize(byte[] data)
        {
            if (data == null || data.Length == 0)
                return null;
            return Serializer.Deserialize<CashierCountStatus>(new MemoryStream(data));
        }
    }

    /// <summary>
    /// Request for the cashier-count status of one store and cashier.
    /// </summary>
    public class CashierCountsForPosRequest
    {
        public const string HandlerPath = "/rpc/cashier-count";

        public int IdStore { get; set; }

        public string CashierName { get; set; }

        public bool IsCountingCash { get; set; }
        public bool IsCountingOtherPayment { get; set; }

        public CashierCountsForPosRequest(int idStore, string cashierName)
        {
            IdStore = idStore;
            CashierName = cashierName;
        }
    }

}
