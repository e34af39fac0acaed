/*
 * Coin roll totals in cents, for example Nickel 200 = 40 nickels of 5.
 */
namespace Pos.Shared
{
    public enum CoinRolls
    {
        Nickel = 200,
        Dime = 500,
        Quarter = 1000,
        Dollar = 2500,
        TwoDollars = 5000,
    }
}
