namespace WebSite.Admin
{
    /// <summary>
    /// Represents the list of type of accounting platform available.
    /// Used to trigger specifique code to interact with these platforms or to display the right list in export interface.
    /// </summary>
    public enum AccountingPlatform
    {
        /// <summary>
        /// None is 0, the default, so an unset field selects no accounting platform.
        /// </summary>
        None = 0,
        Quickbooks = 1,
        Acomba = 2,
        Sage = 3,
        Avantage = 4

    }
}
