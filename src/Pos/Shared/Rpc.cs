using System;
using System.Runtime.Serialization;
using Oblelor;

namespace Pos.Shared
{
    /// <summary>
    /// Message a till sends to log in, identified by ObjectType.PosAuthentication.
    /// </summary>
    [DataContract]
    public class Authentication : RpcRequestOverWebSocket
    {
        public override ObjectType ObjType => ObjectType.PosAuthentication;

        /// <summary>
        /// Encrypted password
        /// </summary>		
        [DataMember(Order = 1)]
        public String Password;
    }

    /// <summary>
    /// Message a till sends to describe itself; the DataMember Order values fix the serialized
    /// order and should stay stable.
    /// </summary>
    [DataContract]
    public class Identification : RpcRequestOverWebSocket
    {
        public override ObjectType ObjType => ObjectType.PosIdentification;

        /// <summary>
        /// Client POS version
        /// </summary>		
        [DataMember(Order = 1)]
        public String Version;

        /// <summary>
        /// The name of the computer
        /// </summary>		
        [DataMember(Order = 2)]
        public String ComputerMachineName;

        /// <summary>
        /// The name of the connected user
        /// </summary>		
        [DataMember(Order = 3)]
        public String ComputerUsername;

        /// <summary>
        /// The hash of the computer
        /// </summary>		
        [DataMember(Order = 4)]
        public String ComputerHash;
    }
}
