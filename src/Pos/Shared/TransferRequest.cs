using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProtoBuf;

namespace Pos.Shared
{
    /// <summary>
    /// A request to transfer a product from one store to another, with the transfers made
    /// (responses) and the quantity received. Kept as a protobuf blob in the transferRequests
    /// table and broadcast to the tills.
    /// </summary>
    [ProtoContract]
    public class TransferRequest : IProtoBufSerializable
    {
        [ProtoMember(1)] public int Id { get; set; }

        public ObjectType ObjType => ObjectType.TransferRequest;

        [ProtoMember(2)] public int IdProduct { get; set; }
        [ProtoMember(3)] public int IdStoreFrom { get; set; }
        [ProtoMember(4)] public int IdStoreTo { get; set; }

        /// <summary>
        /// Quantity the receiving store asked for (0 for a transfer nobody asked for).
        /// </summary>
        [ProtoMember(5)] public decimal NbRequested { get; set; }

        [ProtoMember(6)] public decimal NbReceived { get; set; }
        [ProtoMember(7)] public string Note { get; set; }
        [ProtoMember(8)] public List<TransferResponse> Responses { get; set; }

        /// <summary>
        /// Employee who deleted the request.
        /// </summary>
        [ProtoMember(9)] public string EmployeeDelete { get; set; }

        /// <summary>
        /// Quantity sent by the transfers so far.
        /// </summary>
        public decimal NbTransfered => Responses?.Sum(r => r.Qty) ?? 0;

        /// <summary>
        /// Quantity sent and not received yet.
        /// </summary>
        public decimal NbToReceived => Math.Max(0, NbTransfered - NbReceived);

        /// <summary>
        /// Quantity asked for and not sent yet (whole units).
        /// </summary>
        public int NbToTransfer => (int)Math.Ceiling(NbRequested - NbTransfered);

        public byte[] Serialized()
        {
            using (var ms = new MemoryStream())
            {
                Serializer.Serialize(ms, this);
                return ms.ToArray();
            }
        }

        public static TransferRequest Deserialize(byte[] data)
        {
            return Serializer.Deserialize<TransferRequest>(new MemoryStream(data));
        }
    }

    /// <summary>
    /// One transfer made for a request (by a transfer transaction).
    /// </summary>
    [ProtoContract]
    public class TransferResponse
    {
        [ProtoMember(1)] public int IdTransaction { get; set; }
        [ProtoMember(2)] public DateTime DateTransfer { get; set; }
        [ProtoMember(3)] public decimal Qty { get; set; }
        [ProtoMember(4)] public string Employee { get; set; }
    }
}
