using Pos.Shared;

namespace Oblelor.Models
{
    /// <summary>
    /// Bare type and id of an object, used where only the reference is sent (deletions).
    /// </summary>
    public class StandardObject : IStandardObject
    {
        public StandardObject(ObjectType type, int id)
        {
            ObjType = type;
            Id = id;
        }

        public int Id { get; set; }
        public ObjectType ObjType { get; }
    }
}
