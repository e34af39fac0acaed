using System.Collections.Generic;
using System.Runtime.Serialization;
using System.IO;
using ProtoBuf;

namespace Pos.Shared
{
    [DataContract]
    [ProtoInclude(100, typeof(PsqtoStoreQty))]
    public class PsqtoIdProductData
    {
        [DataMember(Order = 1)] public int IdProduct;
        [DataMember(Order = 2)] public List<PsqtoStoreQty> StoresAndQty = new List<PsqtoStoreQty>();
    }

    [DataContract]
    public class PsqtoStoreQty
    {
        /// <summary>
        /// Numbering here starts at 2; keep these values unchanged so bytes already sent still read
        /// correctly.
        /// </summary>
        [DataMember(Order = 2)] public int IdStore;
        [DataMember(Order = 3)] public decimal QtyToOrder;
    }

    [DataContract]
    [ProtoInclude(200, typeof(PsqtoIdProductData))]
    public class ProductSetQtyToOrder : Oblelor.RpcRequestOverWebSocket
    {
        public override ObjectType ObjType
        {
            get { return ObjectType.ProductSetQtyToOrder; }
        }

        /// <summary>
        /// A null array throws from MemoryStream, and an empty array yields a request with an empty
        /// List.
        /// </summary>
        public static ProductSetQtyToOrder Deserialize(byte[] data)
        {
            var ret = ProtoBuf.Serializer.Deserialize<ProductSetQtyToOrder>(new MemoryStream(data));
            return ret;
        }

        /// <summary>
        /// Each entry holds one product and its reorder quantity for each store.
        /// </summary>
        [DataMember(Order = 1)]
        public List<PsqtoIdProductData> List = new List<PsqtoIdProductData>();
    }

}
