namespace Pos.Shared
{
    /// <summary>
    /// An object that is serialized with protobuf-net and identified by its type and id.
    /// </summary>
    public interface IProtoBufSerializable
    {
        int Id { get; }
        ObjectType ObjType { get; }
    }

    /// <summary>
    /// An object that gives its own protobuf-net serialization.
    /// </summary>
    public interface ISerialized
    {
        byte[] Serialized();
    }

    /// <summary>
    /// An object that names its ObjectType.
    /// </summary>
    public interface IType
    {
        ObjectType ObjType { get; }
    }
}
