namespace Pos.Shared
{
    /// <summary>
    /// Marked as flags so values combine with |; InventoryProduct and NonInventoryProduct use
    /// separate bits.
    /// </summary>
    [System.Flags]
    public enum ProductType
    {
        InventoryProduct = 1,
        NonInventoryProduct = 2,
        /// <summary>
        /// This products can have multiple date availability.
        /// </summary>
        Event = 3
    }
}
