/*
 * Cash denominations valued in cents, for example Quarter = 25 and TwentyDollars = 2000.
 */
namespace Pos.Shared
{
    public enum CashDenomination
    {
        Nickel = 5,
        Dime = 10,
        Quarter = 25,
        Dollar = 100,
        TwoDollars = 200,
        FivesDollars = 500,
        TenDollars = 1000,
        TwentyDollars = 2000,
        FifthyDollars = 5000,
        HundredDollars = 10000,
    }
}
