using Oblelor;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Pos.Shared
{
    public class EmployeeAmount
    {
        public string Employee;
        public decimal Amount;
        public int NbItems;
    }

    /// <summary>
    /// Serialized in DataMember order 1..3; renumbering or reordering breaks peers that read the
    /// same contract.
    /// </summary>
    [DataContract]
    public class EmployeeAssignation : RpcRequestOverWebSocket
    {
        [DataMember(Order = 1)]
        public int IdOrder;
        [DataMember(Order = 2)]
        public long IdOrderLne;
        [DataMember(Order = 3)]
        public string Employee;

        public override ObjectType ObjType => ObjectType.EmployeeAssignation;
    }
}
