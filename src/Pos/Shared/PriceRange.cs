namespace Pos.Shared
{
	public struct PriceRange
	{
		public int Min;
		public int Max;

		public bool IsDefined => Min != 0 || Max != 0;

		public PriceRange(int min, int max)
		{
			Min = min;
			Max = max;
			// A Max of 0 with a nonzero Min means the range has no upper bound.
			if (max == 0 && min != 0)
			{
				Max = int.MaxValue;
			}
		}

		public bool IsPriceInside(decimal price)
		{
			return price >= Min && price <= Max;
		}

		public override string ToString()
		{
			// Only a range with both ends at 0 reaches this, since the constructor replaces an
			// open Max.
			if (Max == 0)
			{
				return $"{Min}$+";
			}
			return $"{Min}$ - {Max}$";
		}
	}
}
