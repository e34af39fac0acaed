using System.Drawing;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Pos.Shared;
using ProtoBuf;

namespace Oblelor.Models
{
    /// <summary>
    /// A price sticker layout: its bound and the elements drawn in it (name, price, barcode,
    /// image, ...). It may repeat once to the right and/or once below on the same print. Kept as
    /// a protobuf blob in the stickers table; the admin editor sends it as JSON.
    /// </summary>
    [ProtoContract]
    public class Sticker : IStandardObject
    {
        [ProtoMember(1)] public int Id { get; set; }

        public ObjectType ObjType => ObjectType.Sticker;

        [ProtoMember(2)] public string Name { get; set; }

        [ProtoMember(3)] public Rectangle Bound { get; set; }

        [ProtoMember(4)] public Element[] Elements { get; set; }

        [ProtoMember(5)] public bool RepeatHorizontal { get; set; }
        [ProtoMember(6)] public float RepeatHorizontalMargin { get; set; }
        [ProtoMember(7)] public bool RepeatVertical { get; set; }
        [ProtoMember(8)] public float RepeatVerticalMargin { get; set; }

        /// <summary>
        /// Stickers drawn on one print: 1, 2 (repeated once) or 4 (repeated both ways).
        /// </summary>
        public int NbStickersPerPrint => (RepeatHorizontal ? 2 : 1) * (RepeatVertical ? 2 : 1);

        /// <summary>
        /// Width of the print: the sticker and its repetition (the elements are placed relative to the bound).
        /// </summary>
        public int Width
        {
            get
            {
                if (Bound == null) return 0;
                var width = Bound.Width;
                if (RepeatHorizontal) width += (int)RepeatHorizontalMargin + Bound.Width;
                return width;
            }
        }

        public int Height
        {
            get
            {
                if (Bound == null) return 0;
                var height = Bound.Height;
                if (RepeatVertical) height += (int)RepeatVerticalMargin + Bound.Height;
                return height;
            }
        }

        /// <summary>
        /// One element grows with its text, so the print is as tall as what is drawn.
        /// </summary>
        public bool HasVariableHeight => (Bound?.VariableHeight ?? false) || (Elements?.Any(e => e.Bound?.VariableHeight == true) ?? false);

        public static Sticker ParseFromJson(string json)
        {
            return JsonConvert.DeserializeObject<Sticker>(json);
        }

        public byte[] Serialized()
        {
            using (var ms = new MemoryStream())
            {
                Serializer.Serialize(ms, this);
                return ms.ToArray();
            }
        }

        public override string ToString() => Name;

        [ProtoContract]
        public class Rectangle
        {
            public Rectangle()
            {
            }

            public Rectangle(int x, int y, int width, int height)
            {
                X = x;
                Y = y;
                Width = width;
                Height = height;
            }

            [ProtoMember(1)] public int X { get; set; }
            [ProtoMember(2)] public int Y { get; set; }
            [ProtoMember(3)] public int Width { get; set; }
            [ProtoMember(4)] public int Height { get; set; }

            /// <summary>
            /// The height follows the text drawn in it.
            /// </summary>
            [ProtoMember(5)] public bool VariableHeight { get; set; }

            public RectangleF ToRectangleF() => new RectangleF(X, Y, Width, Height);

            public override string ToString() => $"{X},{Y} {Width}x{Height}";
        }

        [ProtoContract]
        public class Element
        {
            public enum ElementType
            {
                None = 0,
                Name,
                ProductName,
                Price,
                PriceInternet,
                PriceUnit,
                Barcode,
                Qrcode,
                Sku,
                Brand,
                Category,
                Categories,
                RootCategory,
                Supplier,
                CodeSupplier,
                Description,
                NoteScreen,
                NoteInternal,
                AttributValues,
                Variance,
                Tax,
                DateToday,
                DateExpiration,
                FixedText,
                Image,
                TextField1,
                TextField2,
                TextField3,
            }

            /// <summary>
            /// When the element is drawn; None is always.
            /// </summary>
            public enum VisibleCondition
            {
                None = 0,
                InPromotion,
                HasAttributeValue,
                SpecificTax,
            }

            [ProtoMember(1)] public ElementType Type { get; set; }
            [ProtoMember(2)] public Rectangle Bound { get; set; }

            /// <summary>
            /// "Left", "Center" or "Right".
            /// </summary>
            [ProtoMember(3)] public string Align { get; set; }
            [ProtoMember(4)] public string Font { get; set; }
            [ProtoMember(5)] public int FontSize { get; set; }
            [ProtoMember(6)] public bool FontSizeAuto { get; set; }
            [ProtoMember(7)] public bool Bold { get; set; }

            /// <summary>
            /// Text of a FixedText element.
            /// </summary>
            [ProtoMember(8)] public string Content { get; set; }

            [ProtoMember(9)] public bool LangEn { get; set; }

            /// <summary>
            /// Drawn right under the element of that type.
            /// </summary>
            [ProtoMember(10)] public ElementType DisplayAfter { get; set; }

            [ProtoMember(11)] public VisibleCondition Condition { get; set; }
            [ProtoMember(12)] public int ConditionIdAttrib { get; set; }
            [ProtoMember(13)] public ushort ConditionAttribValue { get; set; }
            [ProtoMember(14)] public char ConditionTaxCode { get; set; }

            [ProtoMember(15)] public bool DisplayRebate { get; set; }
            [ProtoMember(16)] public bool HideNumber { get; set; }

            /// <summary>
            /// Attribute shown by an AttributValues element.
            /// </summary>
            [ProtoMember(17)] public int IdAttrib { get; set; }

            [ProtoMember(18)] public int IdImage { get; set; }

            /// <summary>
            /// Price of the promotions of this customer group.
            /// </summary>
            [ProtoMember(19)] public int PriceGroup { get; set; }

            [ProtoMember(20)] public BulkUnit PricePerUnit { get; set; }
            [ProtoMember(21)] public decimal PricePerUnitQty { get; set; }
            [ProtoMember(22)] public bool PricePerUnitDisplay { get; set; }

            [ProtoMember(23)] public bool TitleIncludeAttrib { get; set; }
            [ProtoMember(24)] public bool TitleIncludeBrand { get; set; }
            [ProtoMember(25)] public bool TitleIncludeVolume { get; set; }

            /// <summary>
            /// Address of the image, for the editor only.
            /// </summary>
            public string UrlImage { get; set; }
        }
    }
}
