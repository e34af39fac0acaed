using Oblelor;
using System.Runtime.Serialization;

namespace Pos.Shared
{
    /// <summary>
    /// Request sent over the web socket when an employee removes a message from their view.
    /// </summary>
    [DataContract]
    public class EmployeeMessageDelete : RpcRequestOverWebSocket
    {
        [DataMember(Order = 1)]
        public int IdEmployee { get; set; }

        [DataMember(Order = 2)]
        public int IdMessage { get; set; }

        [DataMember(Order = 99)]
        public bool IsDeleted { get; set; }
        /// <summary>
        /// Not a data member, so it is never serialized.
        /// </summary>
        public int Id { get; set; }

        public override ObjectType ObjType
        {
            get
            {
                return ObjectType.EmployeeMessageDelete;
            }
        }
    }
}
