using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;

namespace Pos.Shared
{
    /// <summary>
    /// Order values act as the serialized field numbers, so renumbering a member breaks reading
    /// data written earlier.
    /// </summary>
    [DataContract]
    public class ProductMerge : Oblelor.BaseObj, IProtoBufSerializable, ISerialized, IType, Oblelor.Models.IStandardObject
    {
        [DataMember(Order = 1)]
        public int Id { get; set; }
        [DataMember(Order = 2)]
        public int IdProductGetDeleted;
        [DataMember(Order = 3)]
        public int IdProductMergedTo;

        /// <summary>
        /// Order 99 keeps IsDeleted clear of the low numbers used by the merge fields.
        /// </summary>
        [DataMember(Order = 99)]
        public bool IsDeleted { get; set; }

        public ObjectType ObjType
        {
            get { return ObjectType.ProductMerge; }
        }


        public ProductMerge()
        {
        }
    }
}
