namespace Pos.Shared
{
    /// <summary>
    /// Represents sorting settings for product user lists.
    /// </summary>
    public enum ProductListSorting
    {
        /// <summary>
        /// Represents the "Default" sort option.
        /// </summary>
        Default,

        /// <summary>
        /// Represents the "Name" sort option.
        /// </summary>
        ByName,

        /// <summary>
        /// Represents the "Price Ascending" sort option.
        /// </summary>
        ByPriceAscending,

        /// <summary>
        /// Represents the "Price Descending" sort option.
        /// </summary>
        ByPriceDescending,

        /// <summary>
        /// Represents the "Date" sort option.
        /// </summary>
        ByDate,

        /// <summary>
        /// Represents the "Brand" sort option.
        /// </summary>
        ByBrand
    }
}
