/*
 * Enums for admin reports: preset time frames for a default range, and a grouping dimension whose
 * explicit numbers put None at -1 and Product at zero.
 */
using System.Data.SqlClient;
using System.Web;
using Pos.Shared;
using Oblelor.Api;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using System.Collections.Concurrent;


namespace Oblelor.Admin.Api.Reports
{
    public enum AdminReportDefaultTimeFrame
    {
        None,
        Today,
        Yesterday,
        Week,
        Month,
        SevenDays,
        Year
    }

    public enum GroupedBy
    {
        None = -1,
        Product = 0,
        Cat1 = 1,
        Cat2 = 2,
        Brand = 3,
        Supplier = 4,
        Matrix = 5,
        Attrib = 6,
        Adjustment = 7
    }
}
