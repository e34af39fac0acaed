namespace Oblelor.Admin.Import
{
    /// <summary>
    /// IsUpdateOnly and IsCreateOnly are independent flags; the options are passed to the
    /// importer's skip check.
    /// </summary>
    public class ImportOptions
    {
        /// <summary>
        /// When true, only makes an update, doesn't create anything
        /// </summary>
        public bool IsUpdateOnly;
        /// <summary>
        /// When true, only makes an creation (insert), doesn't update anything
        /// </summary>
        public bool IsCreateOnly;
        /// <summary>
        /// When true, no DB update is kept for further analysis
        /// </summary>
        public bool IsPreview { get; set; }
    }

    /// <summary>
    /// Customer-specific option.
    /// </summary>
    public class ImportOptionsCustomer : ImportOptions
    {
        /// <summary>
        /// When true, the customer is not inserted in the default group unless they are explicitly part of a group
        /// </summary>
        public bool IsExcludeFromDefaultGroup { get; set; }
    }

    public class ImportOptionsProduct : ImportOptions
    {
        /// <summary>
        /// Product-specific options; Matching left at Default is switched to ByBarcode by the
        /// product importer on first use.
        /// </summary>
        public bool IsAutoCreatedBulkFormat { get; set; }

        public MatchingOption Matching { get; set; }
    }
}
