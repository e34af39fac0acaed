using System.IO;
using ProtoBuf;

namespace Oblelor
{
    /// <summary>
    /// Base of the shared objects that save themselves: gives the database they belong to and
    /// their protobuf-net serialization.
    /// </summary>
    public class BaseObj
    {
        public IDatabase Db => GlobalDb.DefaultNotNull;

        public byte[] Serialized()
        {
            using (var ms = new MemoryStream())
            {
                Serializer.NonGeneric.Serialize(ms, this);
                return ms.ToArray();
            }
        }
    }
}
