using ProtoBuf;
using System.Collections.Generic;
using System.IO;
using System.Web;
using Pos.Shared;
using Pos;
using Oblelor;

namespace WebSite
{
    // https://github.com/protobuf-net/protobuf-net/
    public class ProtoBufUtil
    {
        /// <summary>
        /// Builds protobuf-net serializers once at startup so the first request does not pay that
        /// cost.
        /// </summary>
        public static void Startup()
        {
            Serializer.PrepareSerializer<Product>();
            Serializer.PrepareSerializer<InternetOrder>();
            Serializer.PrepareSerializer<SupplierOrder>();

            // Serializing a one-item list into a throwaway stream also prepares the list
            // serializer for the type.
            List<Product> lstProduct = new List<Product> { new Product() };
            Serializer.Serialize(new MemoryStream(), lstProduct);

            List<Transaction> lstTransaction = new List<Transaction> { new Transaction() };
            Serializer.Serialize(new MemoryStream(), lstTransaction);

            List<OrderLine> lstOrderLine = new List<OrderLine>() { new OrderLine() };
            Serializer.Serialize(new MemoryStream(), lstOrderLine);

            Serializer.PrepareSerializer<Group>();
            Serializer.PrepareSerializer<Store>();
        }

        public static void SendToStream(Stream stream, object obj)
        {
            Serializer.Serialize(stream, obj);
        }
    }
}
