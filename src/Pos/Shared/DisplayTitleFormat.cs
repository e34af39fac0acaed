namespace Pos.Shared
{
    /// <summary>
    /// How a product title is composed (brand, code, ...), chosen in the settings.
    /// </summary>
    public enum DisplayTitleFormat
    {
        Default = 0,
        NoBrandNoCode = 1,
        WithBrandNoCode = 2,
        WithBrandCodeEnd = 3,
        NoBrandCodeEnd = 4,
        NoBrandCodeFirst = 5,
        WithBrandCodeFirst = 6,
        CodeOnly = 7,
        BrandWithId = 8,
        Liquidation = 9,
        IdCategory = 10,
        MainBarcode = 11,
        TaxDescription = 12,
        TitleFormat = NoBrandNoCode,
    }
}
