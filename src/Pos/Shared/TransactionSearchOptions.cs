namespace Pos.Shared
{
    /// <summary>
    /// All is 0, so HasFlag(All) is true for any value; options combine with |, e.g. NotShipped |
    /// WithNegativeOnly is 5.
    /// </summary>
    [System.Flags]
    public enum TransactionSearchOptions
    {
        /// <summary>
        /// Retrieve all.
        /// </summary>
        All = 0,

        /// <summary>
        /// Retrieve not-shipped only.
        /// </summary>
        NotShipped = 1,

        /// <summary>
        /// Retrieve anonymous customers only. Cannot use with NotShipped option.
        /// </summary>
        AnonymousOnly = 2,

        /// <summary>
        /// Retrive with order that have total amount negative only.
        /// </summary>
        WithNegativeOnly = 4
    }
}
