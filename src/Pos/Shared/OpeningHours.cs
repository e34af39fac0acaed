using System;
using System.Linq;
using ProtoBuf;

namespace Pos.Shared
{
    /// <summary>
    /// The opening hours of a store: the usual hours of each day of the week, and exceptions for
    /// given dates (holidays, special hours). Sent as JSON to the web site.
    /// </summary>
    [ProtoContract]
    public class OpeningHours
    {
        /// <summary>
        /// Seven entries, Sunday first (DayOfWeek order).
        /// </summary>
        [ProtoMember(1)] public Day[] Days { get; set; }

        [ProtoMember(2)] public Exception[] Exceptions { get; set; }

        /// <summary>
        /// Usual hours of one day of the week.
        /// </summary>
        [ProtoContract]
        public class Day
        {
            [ProtoMember(1)] public bool Closed { get; set; }
            [ProtoMember(2)] public TimeSpan Open { get; set; }
            [ProtoMember(3)] public TimeSpan Close { get; set; }
        }

        /// <summary>
        /// Hours of one date that differ from the usual ones.
        /// </summary>
        [ProtoContract]
        public class Exception
        {
            [ProtoMember(1)] public DateTime Date { get; set; }
            [ProtoMember(2)] public bool Closed { get; set; }
            [ProtoMember(3)] public TimeSpan Open { get; set; }
            [ProtoMember(4)] public TimeSpan Close { get; set; }

            /// <summary>
            /// Shown with the date (e.g. the holiday's name).
            /// </summary>
            [ProtoMember(5)] public string Note { get; set; }
        }

        /// <summary>
        /// The exception of that date, if any.
        /// </summary>
        public Exception GetException(DateTime date)
        {
            return Exceptions?.FirstOrDefault(e => e.Date.Date == date.Date);
        }

        /// <summary>
        /// Whether the store is open at that moment: the exception of the date when there is one,
        /// otherwise the usual hours of the day. A day without hours is closed.
        /// </summary>
        public bool IsOpen(DateTime at)
        {
            var exception = GetException(at);
            if (exception != null)
                return !exception.Closed && IsBetween(at.TimeOfDay, exception.Open, exception.Close);
            var day = Days != null && Days.Length > (int)at.DayOfWeek ? Days[(int)at.DayOfWeek] : null;
            return day != null && !day.Closed && IsBetween(at.TimeOfDay, day.Open, day.Close);
        }

        public bool IsClosed(DateTime date)
        {
            var exception = GetException(date);
            if (exception != null) return exception.Closed;
            var day = Days != null && Days.Length > (int)date.DayOfWeek ? Days[(int)date.DayOfWeek] : null;
            return day == null || day.Closed;
        }

        // A closing time at or before the opening one closes after midnight.
        static bool IsBetween(TimeSpan time, TimeSpan open, TimeSpan close)
        {
            if (close > open) return time >= open && time < close;
            return time >= open || time < close;
        }

        /// <summary>
        /// A deep copy (days and exceptions included).
        /// </summary>
        public OpeningHours Clone()
        {
            return new OpeningHours
            {
                Days = Days?.Select(d => d == null ? null : new Day { Closed = d.Closed, Open = d.Open, Close = d.Close }).ToArray(),
                Exceptions = Exceptions?.Select(e => e == null ? null : new Exception { Date = e.Date, Closed = e.Closed, Open = e.Open, Close = e.Close, Note = e.Note }).ToArray(),
            };
        }
    }
}
