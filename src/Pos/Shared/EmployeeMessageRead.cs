using Oblelor;
using System.Runtime.Serialization;

namespace Pos.Shared
{
    /// <summary>
    /// Request sent over the web socket when an employee confirms reading a message.
    /// </summary>
    [DataContract]
    public class EmployeeMessageRead : RpcRequestOverWebSocket
    {
        [DataMember(Order = 1)]
        public int IdEmployee { get; set; }

        [DataMember(Order = 2)]
        public int IdMessage { get; set; }

        public override ObjectType ObjType
        {
            get
            {
                return ObjectType.EmployeeMessageRead;
            }
        }
    }
}
