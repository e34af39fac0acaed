using Pos.Shared;

namespace Oblelor.Database
{
    /// <summary>
    /// Type and id of an object, compared by both parts (a cache dependency key).
    /// </summary>
    public class IdType
    {
        public readonly ObjectType Type;
        public readonly int Id;

        public IdType(ObjectType type, int id)
        {
            Type = type;
            Id = id;
        }

        public override bool Equals(object obj)
        {
            return obj is IdType other && other.Type == Type && other.Id == Id;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return ((int)Type * 397) ^ Id;
            }
        }
    }
}
