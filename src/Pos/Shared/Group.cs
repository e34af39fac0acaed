using Oblelor.Models;
using ProtoBuf;

namespace Pos.Shared
{
    /// <summary>
    /// A group of customers (group 1 is everyone not put in another one). Promotions and prices
    /// may apply to groups. Kept as a protobuf blob in the Groups table.
    /// </summary>
    [ProtoContract]
    public class Group : IStandardObject
    {
        /// <summary>
        /// The group of the customers without group.
        /// </summary>
        public const int IdDefault = 1;

        [ProtoMember(1)] public int Id { get; set; }

        public ObjectType ObjType => ObjectType.Group;

        [ProtoMember(2)] public string Name { get; set; }

        /// <summary>
        /// Its customers earn points (stamps) on their purchases.
        /// </summary>
        [ProtoMember(3)] public bool Stamp { get; set; }

        public override string ToString() => Name;
    }
}
