/*
 * Periods of the day; the zero default value is Undefined.
 */
namespace Pos.Shared
{
    public enum PeriodOfTheDay
    {
        Undefined,
        Am,
        Noon,
        Pm,
        Evening
    }
}
