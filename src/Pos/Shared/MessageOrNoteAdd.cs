using Oblelor;
using System.Runtime.Serialization;

namespace Pos.Shared
{
    /// <summary>
    /// Field order 4 is skipped, so numbers line up with the matching MessageOrNote fields; keep
    /// them unchanged for wire compatibility.
    /// </summary>
    [DataContract]
    public class MessageOrNoteAdd : RpcRequestOverWebSocket
    {
        [DataMember(Order = 1)]
        public int IdInternetOrder;

        [DataMember(Order = 2)]
        public string Text;

        [DataMember(Order = 3)]
        public string Employee;

        [DataMember(Order = 5)]
        public bool IsVisibleToCustomer;

        [DataMember(Order = 6)]
        public bool SendEmail;

        public override ObjectType ObjType
        {
            get
            {
                return ObjectType.MessageOrNoteAdd;
            }
        }
    }
}
