using Pos.Shared;

namespace Oblelor
{
    /// <summary>
    /// The settings of a company (the settings table), as read by the shared code and the modules.
    /// Implemented by Pos.Shared.Settings.
    /// </summary>
    public interface ISettings
    {
        /// <summary>
        /// The loaded settings of the program (Pos.Shared.Settings.Current).
        /// </summary>
        Pos.Shared.Settings Current { get; }

        string Get(string key, string defaultValue = null);
        /// <summary>
        /// When defaultValue is omitted it is default(T), for example 0, false or null.
        /// </summary>
        T Get<T>(string key, T defaultValue = default(T));
        bool GetAsBool(string key);
        int GetAsInt(string key);
        string GetFullUrl(string path);
        /// <summary>
        /// Writes one setting by key.
        /// </summary>
        void Update(string key, string value);

        /// <summary>
        /// These properties are typed shortcuts over the same key/value settings.
        /// </summary>
        int AttributValueVisibleMax { get; }
        int BrandLeadingBonus { get; }
        bool CreationAutoBuild { get; }
        bool DisableBarcorePriceWildcard { get; }
        int DisplayProductPrimaryImageSize { get; }
        string Email { get; }
        bool FlagRed { get; }
        bool FlagRedIncreaseOnly { get; }
        bool FlagRedWithoutInventory { get; }
        GroupProductBy GroupBy { get; }
        bool GroupByIncludeBrand { get; }
        bool GroupInactifProduct { get; }
        bool GroupProductOnline { get; }
        bool GroupProducts { get; }
        bool HideGiftCards { get; }
        /// <summary>
        /// IdStore and IdStoreDefault are two separate settings.
        /// </summary>
        int IdStore { get; }
        int IdStoreDefault { get; }
        bool InvoicePrintProductCategory { get; }
        bool IsInventoryModeInAnyStore { get; }
        bool IsSearchFuzzyEnable { get; }
        /// <summary>
        /// ProductListing.ToUrl compares this as an int with ProductListSorting. It must therefore
        /// hold a ProductListSorting value, or the default sorting ends up in listing URLs.
        /// </summary>
        int ListingSortingDefault { get; }
        string Name { get; }
        int NbStarProducts { get; }
        int NewProductNbWeeks { get; }
        bool NotDisplayWebSiteDefault { get; }
        bool PickStoreCanOrderIfNotInSelectedStore { get; }
        bool PickStoreCanViewAllStore { get; }
        bool PickStoreEnable { get; }
        bool PickStoreShowProductOtherStore { get; }
        bool PreventAddToCartIfOutOfStock { get; }
        bool PriceIncludeTaxes { get; }
        bool PrintBrand { get; }
        bool PrintProductCode { get; }
        bool PrintProductCodeEnd { get; }
        bool ProductCodeUsingBarCode { get; }
        bool ProductDefaultCanBePreOrder { get; }
        bool ProductDefaultHideIfOutOfStock { get; }
        bool ProductNoReOrderByDefault { get; }
        DisplayTitleFormat ProductTitleWeb { get; }
        bool RequiredPaymentIfNotShipping { get; }
        /// <summary>
        /// Three sort attributes, read independently.
        /// </summary>
        int SortingDefaultAttrib { get; }
        int SortingDefaultAttrib2 { get; }
        int SortingDefaultAttrib3 { get; }
        bool SupplierOrderCountAsInStock { get; }
        /// <summary>
        /// The tax code is a single character.
        /// </summary>
        char TaxCodeDefault { get; }
        bool TransfertCountAsInStock { get; }
        string WebSite { get; }
    }
}
