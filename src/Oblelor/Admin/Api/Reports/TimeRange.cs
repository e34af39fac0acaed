using System;

namespace Oblelor.Admin.Api.Reports
{
  /// <summary>
  /// A period from From (included) to To (excluded). The default value has From at DateTime.MinValue: no period given.
  /// </summary>
  public struct TimeRange
  {
    public TimeRange(DateTime from, DateTime to)
    {
      From = from;
      To = to;
    }

    public DateTime From { get; }

    public DateTime To { get; }

    public bool Include(DateTime date)
    {
      return date >= From && date < To;
    }

    /// <summary>
    /// The whole previous month: from its first day to the first day of the current month.
    /// </summary>
    public static TimeRange GetPreviousMonth()
    {
      var firstOfThisMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
      return new TimeRange(firstOfThisMonth.AddMonths(-1), firstOfThisMonth);
    }
  }
}
