using ProtoBuf;
using System;
using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace Pos.Shared
{
    /// <summary>
    /// Customer signature record. IsValid has no DataMember, so it is never serialized.
    /// </summary>
    [DataContract]
    public class Signature
    {
        [DataMember(Order = 1)]
        public int IdImage { get; set; }
        [DataMember(Order = 2)]
        public string Name { get; set; }
        [DataMember(Order = 3)]
        public DateTime Date { get; set; }
        /// <summary>
        /// This attribute applies to Hash. The blank line below does not separate them.
        /// </summary>
        [DataMember(Order = 4)]

        public string Hash {get; set; }
        public bool IsValid { get; set; }
    }
}
