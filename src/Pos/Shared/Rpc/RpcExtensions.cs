/*
 * Protobuf message types, each carrying the ids and values for one change to attribute values,
 * reservations or transactions. Every class is a data contract whose DataMember Order numbers
 * protobuf-net uses as field numbers. Each writes itself to bytes with Serializer.Serialize and
 * returns a constant ObjectType member named after the message.
 */
using System;
using System.Runtime.Serialization;
using ProtoBuf;

namespace Pos.Shared.Rpc
{
    [DataContract]
    public class AttributeValueMerge : ISerialized, IType
    {
        /// <summary>
        /// Order values are the wire field numbers; renumbering or reusing one makes earlier
        /// payloads fill the wrong member.
        /// </summary>
        [DataMember(Order = 1)] public int IdAttribute;
        /// <summary>
        /// Attribute values are carried as UInt16, so only 0 to 65535 fit.
        /// </summary>
        [DataMember(Order = 2)] public UInt16 AttributeValueDeleted;
        [DataMember(Order = 3)] public UInt16 AttributeValueKeep;

        /// <summary>
        /// MemoryStream.ToArray copies just the bytes written, so the result is exactly the encoded
        /// message.
        /// </summary>
        public byte[] Serialized()
        {
            var stream = new System.IO.MemoryStream();
            Serializer.Serialize(stream, this);
            return stream.ToArray();
        }

        /// <summary>
        /// ObjType has no DataMember, so it is not part of the payload.
        /// </summary>
        public ObjectType ObjType { get { return ObjectType.RpcMessage_AttributeValueMerge; } }
    }

    [DataContract]
    public class AttributeValueMove : ISerialized, IType
    {
        [DataMember(Order = 1)] public int IdAttributeSource;
        [DataMember(Order = 2)] public ushort AttributeValueMoving;
        [DataMember(Order = 3)] public int IdAttributeDestination;

        public byte[] Serialized()
        {
            var stream = new System.IO.MemoryStream();
            Serializer.Serialize(stream, this);
            return stream.ToArray();
        }

        public ObjectType ObjType { get { return ObjectType.RpcMessage_AttributeValueMove; } }
    }

    [DataContract]
    public class ReservationSetCategorization : ISerialized, IType
    {
        /// <summary>
        /// Like ObjType in every class here, this property is computed and never serialized.
        /// </summary>
        public ObjectType ObjType { get { return ObjectType.RpcMessage_Reservation_SetCategorization; } }

        [DataMember(Order = 1)]
        public int IdReservation { get; set; }

        [DataMember(Order = 2)]
        public string Categorization { get; set; }

        /// <summary>
        /// Same bytes-out pattern as the attribute messages, through the fully qualified
        /// ProtoBuf.Serializer.
        /// </summary>
        public byte[] Serialized()
        {
            var stream = new System.IO.MemoryStream();
            ProtoBuf.Serializer.Serialize(stream, this);
            return stream.ToArray();
        }
    }

    [DataContract]
    public class ReservationSetEmplacement : ISerialized, IType
    {
        public ObjectType ObjType { get { return ObjectType.RpcMessage_Reservation_SetEmplacement; } }

        [DataMember(Order = 1)]
        public int IdReservation { get; set; }

        [DataMember(Order = 2)]
        public string Emplacement { get; set; }

        public byte[] Serialized()
        {
            var stream = new System.IO.MemoryStream();
            ProtoBuf.Serializer.Serialize(stream, this);
            return stream.ToArray();
        }
    }

    [DataContract]
    public class TransactionChangeStore : ISerialized, IType
    {
        /// <summary>
        /// Only the field number travels on the wire, so renaming this member leaves payloads
        /// compatible, while changing Order 1 does not.
        /// </summary>
        [DataMember(Order = 1)] public int IdTranscation;
        [DataMember(Order = 2)] public int IdStore;

        public byte[] Serialized()
        {
            var stream = new System.IO.MemoryStream();
            Serializer.Serialize(stream, this);
            return stream.ToArray();
        }

        public ObjectType ObjType { get { return ObjectType.RpcMessage_TransactionChangeStore; } }
    }

    [DataContract]
    public class TransactionCustomer : ISerialized, IType
    {
        [DataMember(Order = 1)]
        public int IdTransaction;

        [DataMember(Order = 2)]
        public int IdCustomer;

        public byte[] Serialized()
        {
            var stream = new System.IO.MemoryStream();
            Serializer.Serialize(stream, this);
            return stream.ToArray();
        }

        public ObjectType ObjType { get { return ObjectType.RpcMessage_TransactionCustomer; } }
    }

    [DataContract]
    public class TransactionEmployee : ISerialized, IType
    {
        [DataMember(Order = 1)]
        public int IdTransaction;

        /// <summary>
        /// protobuf-net writes nothing for a null string, so a null Employee arrives as null.
        /// </summary>
        [DataMember(Order = 2)]
        public string Employee;

        public byte[] Serialized()
        {
            var stream = new System.IO.MemoryStream();
            Serializer.Serialize(stream, this);
            return stream.ToArray();
        }

        public ObjectType ObjType { get { return ObjectType.RpcMessage_TransactionEmployee; } }
    }
}
