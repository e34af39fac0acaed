using System;

namespace WebSite
{
    /// <summary>
    /// Flags, so Daily | Monthly is 5; Custom (16) is a separate bit of its own.
    /// </summary>
    [Flags]
    public enum ReportType
    {
        Daily = 1,
        Weekly = 2,
        Monthly = 4,
        Yearly = 8,
        //Use the paramater FromDate and ToDate to get a specifique range
        Custom = 16
    }
}
