using System.Collections.Generic;
using Pos.Shared;
using ProtoBuf;

namespace Oblelor.Models
{
    /// <summary>
    /// A page of quick-select buttons of the till (page 1 is the default one). Kept as a protobuf
    /// blob in the QuickSelectPages table and broadcast to the tills, which edit it.
    /// </summary>
    [ProtoContract]
    public class QuickSelectPage : IStandardObject
    {
        [ProtoMember(1)] public int Id { get; set; }

        public ObjectType ObjType => ObjectType.QuickSelectPage;

        [ProtoMember(2)] public string Name { get; set; }

        [ProtoMember(3)] public List<Button> Buttons { get; set; } = new List<Button>();

        /// <summary>
        /// One button: a product, or a category opening its products.
        /// </summary>
        [ProtoContract]
        public class Button
        {
            [ProtoMember(1)] public int Position { get; set; }
            [ProtoMember(2)] public string Text { get; set; }
            [ProtoMember(3)] public int IdProduct { get; set; }
            [ProtoMember(4)] public int IdCategory { get; set; }
            [ProtoMember(5)] public string Color { get; set; }
        }
    }
}
