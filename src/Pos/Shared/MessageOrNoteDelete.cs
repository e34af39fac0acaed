using Oblelor;
using System;
using System.Runtime.Serialization;

namespace Pos.Shared
{
    /// <summary>
    /// Identifies the note to remove by order id and note Tag.
    /// </summary>
    [DataContract]
    public class MessageOrNoteDelete : RpcRequestOverWebSocket
    {
        [DataMember(Order = 1)]
        public int IdInternetOrder;

        [DataMember(Order = 2)]
        public Guid Tag;

        [DataMember(Order = 3)]
        public string Employee;

        public override ObjectType ObjType
        {
            get
            {
                return ObjectType.MessageOrNoteDelete;
            }
        }
    }
}
