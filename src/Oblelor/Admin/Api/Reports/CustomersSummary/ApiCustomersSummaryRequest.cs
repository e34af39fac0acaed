using System.Runtime.Serialization;
using WebSite.Admin;

namespace Oblelor.Admin.Api.Reports.CustomersSummary;

public class ApiCustomersSummaryRequest
{
    public string from;

    public string to;

    public TimeRange TimeRange { get; set; }

    /// <summary>
    /// Builds TimeRange from from and to only when either is given. When both are blank, TimeRange
    /// stays as deserialized.
    /// </summary>
    [OnDeserialized]
    internal void OnDeserializedMethod(StreamingContext context)
    {
        if (!string.IsNullOrWhiteSpace(from) || !string.IsNullOrWhiteSpace(to))
        {
            AdminReportUtil.GetDateFromTo(from, to, out var dateFrom, out var dateTo, AdminReportDefaultTimeFrame.Month, true);
            TimeRange = new TimeRange(dateFrom, dateTo);
        }
    }
}
