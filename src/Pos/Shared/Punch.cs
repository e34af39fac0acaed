using System;
using System.IO;
using Oblelor.Models;
using ProtoBuf;

namespace Pos.Shared
{
    /// <summary>
    /// A punch of an employee at a store: when they came in and went out. The effective times are
    /// the corrected ones when a manager corrected them. Kept as a protobuf blob in the punchs
    /// table, the day, store and employee in columns.
    /// </summary>
    [ProtoContract]
    public class Punch : IStandardObject
    {
        [ProtoMember(1)] public int Id { get; set; }

        public ObjectType ObjType => ObjectType.Punch;

        [ProtoMember(2)] public int IdEmployee { get; set; }
        [ProtoMember(3)] public int IdStore { get; set; }
        [ProtoMember(4)] public DateTime TimePunchIn { get; set; }
        [ProtoMember(5)] public DateTime? TimePunchOut { get; set; }
        [ProtoMember(6)] public DateTime? TimePunchInCorrected { get; set; }
        [ProtoMember(7)] public DateTime? TimePunchOutCorrected { get; set; }

        public DateTime TimePunchInEffective => TimePunchInCorrected ?? TimePunchIn;

        public DateTime? TimePunchOutEffective => TimePunchOutCorrected ?? TimePunchOut;

        public byte[] Serialized()
        {
            using (var ms = new MemoryStream())
            {
                Serializer.Serialize(ms, this);
                return ms.ToArray();
            }
        }

        public static Punch Deserialize(byte[] data)
        {
            return Serializer.Deserialize<Punch>(new MemoryStream(data));
        }
    }
}
