using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Pos.Shared
{
    /// <summary>
    /// Counts of loose cash and coin rolls per denomination; raises Changed after each Set.
    /// </summary>
    [DataContract]
    public class CashStash
    {
        public delegate void CashStashChanged();
        public event CashStashChanged Changed;

        /// <summary>
        /// A denomination missing from the dictionary reads as a count of 0.
        /// </summary>
        [DataMember(Order = 1)]
        Dictionary<CashDenomination, int> _denominationCounts = new Dictionary<CashDenomination, int>();
        [DataMember(Order = 2)]
        Dictionary<CoinRolls, int> _coinRollsCounts = new Dictionary<CoinRolls, int>();

        public void Set(CashDenomination denomination, int count)
        {
            _denominationCounts[denomination] = count;
            if (Changed != null)
                Changed();
        }

        public int Get(CashDenomination denomination)
        {
            int result;
            _denominationCounts.TryGetValue(denomination, out result);
            return result;
        }

        public void Set(CoinRolls denomination, int count)
        {
            _coinRollsCounts[denomination] = count;
            if (Changed != null)
                Changed();
        }

        public int Get(CoinRolls denomination)
        {
            int result;
            _coinRollsCounts.TryGetValue(denomination, out result);
            return result;
        }

        [DataMember]
        public decimal Total
        {
            // Enum values are taken as cents, so 3 of a value 500 plus 2 of a value 25 gives 1550
            // cents, returned as 15.50. Summed in int, so very large counts overflow.
            get
            {
                int amount = 0;
                foreach (CashDenomination c in Enum.GetValues(typeof(CashDenomination)))
                {
                    amount += Get(c) * (int)c;
                }
                foreach (CoinRolls c in Enum.GetValues(typeof(CoinRolls)))
                {
                    amount += Get(c) * (int)c;
                }
                return (decimal)amount / 100;
            }            
        }

        /// <summary>
        /// Maps a roll type to its single-coin denomination; any roll type not listed here throws.
        /// </summary>
        public static CashDenomination CoinRollsToDemonination(CoinRolls c)
        {
            switch (c)
            {
                case CoinRolls.Nickel:
                    return CashDenomination.Nickel;
                case CoinRolls.Dime:
                    return CashDenomination.Dime;
                case CoinRolls.Quarter:
                    return CashDenomination.Quarter;
                case CoinRolls.Dollar:
                    return CashDenomination.Dollar;
                case CoinRolls.TwoDollars:
                    return CashDenomination.TwoDollars;
                default:
                    throw new Exception(string.Format("coin roll {0} not defined in CoinRollsToDemonination", c));
            }
        }

    }
}
