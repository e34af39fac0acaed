using System;
using System.Collections.Generic;
using Oblelor.Models;
using Pos.Shared;
using ProtoBuf;

namespace Oblelor
{
    /// <summary>
    /// An employee punched in at a store, with the computers (fingerprints) they work on. Kept as
    /// a protobuf blob in the EmployeeOnline table and sent to the till as JSON.
    /// </summary>
    [ProtoContract]
    public class EmployeeOnline : IStandardObject
    {
        [ProtoMember(1)] public int Id { get; set; }

        public ObjectType ObjType => ObjectType.EmployeeOnline;

        [ProtoMember(2)] public int IdEmployee { get; set; }

        [ProtoMember(3)] public int IdStore { get; set; }

        [ProtoMember(4)] public DateTime DatePunchIn { get; set; }

        [ProtoMember(5)] public List<string> Computers { get; set; } = new List<string>();

        /// <summary>
        /// Asks to punch an employee out of the calling computer, or out of every computer.
        /// </summary>
        public class PunchOutRequest
        {
            public int IdEmployee { get; set; }
            public bool IsAllComputers { get; set; }
        }
    }
}
