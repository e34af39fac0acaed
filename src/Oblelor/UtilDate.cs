using System;

namespace Oblelor
{
  public static class UtilDate
  {
    /// <summary>
    /// The next start of the given day of the week at midnight (a week later when today is that day).
    /// </summary>
    public static DateTime GetNextRoundedTo(DayOfWeek dayOfWeek)
    {
      var today = DateTime.Today;
      int days = ((int)dayOfWeek - (int)today.DayOfWeek + 7) % 7;
      if (days == 0) days = 7;
      return today.AddDays(days);
    }

    /// <summary>
    /// The next time that is a whole multiple of the interval (counted from midnight): with one hour at 10:20 it gives 11:00,
    /// with one day it gives the next midnight.
    /// </summary>
    public static DateTime GetNextRoundedTo(TimeSpan interval)
    {
      var now = DateTime.Now;
      if (interval <= TimeSpan.Zero) return now;
      long ticks = (now.Ticks / interval.Ticks + 1) * interval.Ticks;
      return new DateTime(ticks, now.Kind);
    }

    /// <summary>
    /// The earlier of two dates; a missing date is ignored (null when both are).
    /// </summary>
    public static DateTime? Min(DateTime? a, DateTime? b)
    {
      if (!a.HasValue) return b;
      if (!b.HasValue) return a;
      return a.Value <= b.Value ? a : b;
    }
  }
}
