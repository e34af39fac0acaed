using System.IO;
using System.Runtime.Serialization;
using ProtoBuf;

namespace Pos.Shared
{
    /// <summary>
    /// Message of the websocket "/" channel. The server sends one to every till when an object
    /// changes (its type, its id, its sequential id in the updates table and, unless deleted,
    /// the object serialized), and a till sends its requests in the same envelope (ObjectType of
    /// the request, the request serialized in Data).
    /// </summary>
    [DataContract]
    public class Update
    {
        [DataMember(Order = 1)]
        public long SequentialId { get; set; }

        [DataMember(Order = 2)]
        public ObjectType ObjectType { get; set; }

        [DataMember(Order = 3)]
        public int ObjectId { get; set; }

        /// <summary>
        /// The object (or the answer), serialized with protobuf-net; empty for a deletion or a
        /// flag.
        /// </summary>
        [DataMember(Order = 4)]
        public byte[] Data { get; set; }

        /// <summary>
        /// Set by a till on a request; its answer carries the same value.
        /// </summary>
        [DataMember(Order = 5)]
        public long IdRequest { get; set; }

        /// <summary>
        /// Error text of an answer whose request failed.
        /// </summary>
        [DataMember(Order = 6)]
        public string Error { get; set; }

        public byte[] Serialized()
        {
            var stream = new MemoryStream();
            Serializer.Serialize(stream, this);
            return stream.ToArray();
        }

        public static Update Deserialize(byte[] data)
        {
            return Serializer.Deserialize<Update>(new MemoryStream(data));
        }

        /// <summary>
        /// Puts the object, serialized, in Data.
        /// </summary>
        public void SetResult(object obj)
        {
            if (obj == null)
            {
                Data = null;
                return;
            }

            if (obj is ISerialized serialized)
            {
                Data = serialized.Serialized();
                return;
            }

            var stream = new MemoryStream();
            Serializer.NonGeneric.Serialize(stream, obj);
            Data = stream.ToArray();
        }

        /// <summary>
        /// Reads Data as an object of type T.
        /// </summary>
        public T GetResult<T>()
        {
            if (Data == null) return default(T);
            return Serializer.Deserialize<T>(new MemoryStream(Data));
        }
    }
}
