using System.Runtime.Serialization;
using WebSite.Admin;

namespace Oblelor.Admin.Api.Reports.CustomersSummary;

public class ApiCustomersSummaryRequest
{
    public string from;

    public string to;

    public TimeRange TimeRange { get; set; }

    [OnDeserialized]
    internal void OnDeserializedMethod(StreamingContext context)
    {
        if (!string.IsNullOrWhiteSpace(from) || !string.IsNullOrWhiteSpace(to))
        {
            AdminReportUtil.GetDateFromTo(from, to, out var dateTime, out var dateTime2, AdminReportDefaultTimeFrame.Month, true);
            TimeRange = new TimeRange(dateTime, dateTime2);
        }
    }
}
