using Oblelor;
using ProtoBuf;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Pos.Shared
{
    /// <summary>
    /// Print request for shipping labels, carried to the tills over the web socket RPC channel.
    /// </summary>
    [DataContract]
    public class ShipSticker : RpcRequestOverWebSocket
    {
        [DataMember(Order = 1)]
        public bool HasBeenPrinted { get; set; }

        /// <summary>
        /// Serialization may leave this null when the list is empty.
        /// </summary>
        [DataMember(Order = 2)]
        public List<int> TransactionIds { get; set; }

        public override ObjectType ObjType
        {
            get
            {
                return ObjectType.ShipSticker;
            }
        }
    }
}
