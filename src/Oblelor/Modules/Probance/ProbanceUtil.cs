using System;
using System.Globalization;

namespace Oblelor.Modules.Probance
{
    public class ProbanceUtil
    {
        public static string FormatDate(DateTime date)
        {
            // DateTime.MinValue is taken as no date and gives null, written as an empty cell.
            return date == DateTime.MinValue ? null : date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public static string FormatDateTime(DateTime date)
        {
            return date == DateTime.MinValue ? null : date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        public static string FormatDateFilename(DateTime date)
        {
            // Min or max dates are rejected so no file gets a meaningless date stamp.
            if (date == DateTime.MinValue || date == DateTime.MaxValue) throw new OblelorException("Date for file cannot be not defined");
            return date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        }

        public static string FormatDateTimeFilename(DateTime date)
        {
            // For example 5 March 2024 at 14:27 gives "20240305.rt140".
            return $"{FormatDateFilename(date)}.rt{date:HH}0";
        }

        public static string FormatAmount(decimal number)
        {
            // Always two decimals with a dot: 12.5 gives "12.50".
            return number.ToString("F2", CultureInfo.InvariantCulture);
        }

        public static string FormatNumber(decimal number)
        {
            // Uses the current culture, so the decimal mark follows Culture.Lang: 1.5 may come out
            // "1,5".
            return number.ToString("0.###");
        }

        public static string FormatInteger(decimal number)
        {
            // Fractions up to 1 count as one unit, so 0.25 gives "1" instead of rounding to "0".
            if (number > 0 && number <= 1) return "1";
            // Math.Round rounds half to even, so 2.5 gives "2".
            return ((int)Math.Round(number)).ToString();
        }
    }
}
