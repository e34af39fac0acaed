using System.IO;
using Pos.Shared;

namespace Oblelor
{
    /// <summary>
    /// A request a till sends over the websocket "/" (WebSite.ConnectionData): the message's
    /// ObjectType tells which one it is, its protobuf-net serialization is the content.
    /// </summary>
    public abstract class RpcRequestOverWebSocket : ISerialized, IType
    {
        public abstract ObjectType ObjType { get; }

        public byte[] Serialized()
        {
            var stream = new MemoryStream();
            ProtoBuf.Serializer.NonGeneric.Serialize(stream, this);
            return stream.ToArray();
        }
    }
}
