namespace Pos.Shared
{
    /// <summary>
    /// Unit a product is sold or priced by (weights, volumes or counted units).
    /// </summary>
    public enum BulkUnit
    {
        None = 0,
        Unit = 1,
        Item = 2,
        Piece = 3,
        G = 4,
        Grm = 5,
        Kg = 6,
        Pound = 7,
        Ml = 8,
        Litre = 9,
    }

    /// <summary>
    /// A quantity in a unit (500 g, 1 L, ...).
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class BulkUnitQuantity
    {
        public BulkUnitQuantity()
        {
        }

        public BulkUnitQuantity(decimal quantity, BulkUnit unit)
        {
            Quantity = quantity;
            Unit = unit;
        }

        [ProtoBuf.ProtoMember(1)] public decimal Quantity { get; set; }
        [ProtoBuf.ProtoMember(2)] public BulkUnit Unit { get; set; }

        public override string ToString() => Quantity.ToString("0.###") + " " + Unit.ToText();
    }
}
