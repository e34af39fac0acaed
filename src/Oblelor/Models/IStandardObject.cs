using Pos.Shared;

namespace Oblelor.Models
{
    /// <summary>
    /// An object kept by a store: identified by its id (0 until first saved) and its type.
    /// </summary>
    public interface IStandardObject : IProtoBufSerializable
    {
        new int Id { get; set; }
        new ObjectType ObjType { get; }
    }
}
