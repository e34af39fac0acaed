using System;

namespace Pos.Shared
{
    /// <summary>
    /// Kind of a category (bit flags: the category store searches with a mask, so a combined
    /// value finds several kinds). General is the product category tree.
    /// </summary>
    [Flags]
    public enum CategoryType
    {
        General = 1,
        Normal = General,
        Category = General,
        Brand = 2,
        Supplier = 4,
        Customer = 8,
        Store = General,
        Department = 32,
    }
}
