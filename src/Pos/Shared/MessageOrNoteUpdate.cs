using Oblelor;
using System;
using System.Runtime.Serialization;

namespace Pos.Shared
{
    /// <summary>
    /// Identifies the note to change by order id and Tag; Text and visibility replace the stored
    /// values.
    /// </summary>
    [DataContract]
    public class MessageOrNoteUpdate : RpcRequestOverWebSocket
    {
        [DataMember(Order = 1)]
        public int IdInternetOrder;

        [DataMember(Order = 2)]
        public string Text;

        [DataMember(Order = 3)]
        public Guid Tag;

        [DataMember(Order = 5)]
        public bool IsVisibleToCustomer;

        public override ObjectType ObjType
        {
            get
            {
                return ObjectType.MessageOrNoteUpdate;
            }
        }
    }
}
