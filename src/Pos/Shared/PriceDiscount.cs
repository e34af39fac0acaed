using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace Pos.Shared
{
	[DataContract]
	public class PriceDiscount
	{
		#region fields
		[DataMember(Order =1)]
		private List<QtyValue> _list = null;

		[DataMember(Order =2)]
		public DiscountMode Mode { get; set; }

		#endregion
		
		public event ListChangedDelegate QtyAdded;
		public event ListChangedDelegate QtyRemoved;

		#region properties
		/// <summary>
		/// Quantities above 1 are volume tiers, sorted ascending so the last tier reached is the
		/// highest one.
		/// </summary>
		public IEnumerable<QtyValue> Volume => ListNonNull.Where(l => l.Qty> 1).OrderBy(qv => qv.Qty);
		public System.Collections.ObjectModel.ReadOnlyCollection<QtyValue> VolumeLst => Volume.ToList().AsReadOnly();
		/// <summary>
		/// Quantities up to 1 are fraction tiers, sorted descending.
		/// </summary>
		public IEnumerable<QtyValue> Fraction => ListNonNull.Where(l => l.Qty <= 1).OrderByDescending(q => q.Qty);
		public System.Collections.ObjectModel.ReadOnlyCollection<QtyValue> FractionLst => Fraction.ToList().AsReadOnly();
		/// <summary>
		/// Creates the list on first access; Count deliberately avoids doing so.
		/// </summary>
		private List<QtyValue> ListNonNull => _list ?? (_list = new List<QtyValue>());
		public int Count => _list?.Count ?? 0;

		[DataContract]
		public class QtyValue
		{
			[DataMember(Order =1)]
			public decimal Qty;
			[DataMember(Order =2)]
			public decimal Value;


			public QtyValue(decimal qty, decimal value)
			{
				Qty = qty;
				Value = value;
			}

			public QtyValue()
			{
			}
		}
		#endregion

		#region Methode

		/// <summary>
		/// Converts stored values to the new mode. Example, base 20: price 15 becomes rebate 25,
		/// and rebate 25 becomes price 15.
		/// </summary>
		public void SetMode(DiscountMode mode, decimal basePrice)
		{
			if (mode != Mode)
			{
				Mode = mode;
				foreach (QtyValue qv in ListNonNull)
				{
					if (Mode == DiscountMode.Rebate)
					{
						// SafeDivision is used so that a zero base price does not throw.
						qv.Value = Math.Round(Util.SafeDivision(basePrice - qv.Value, basePrice) * 100m, 2);
					}
					else
					{
						qv.Value = Math.Round(basePrice - ((basePrice * qv.Value) / 100m), 2);
					}
				}
			}
		}

		public decimal GetPrice(decimal qty, decimal basePrice)
		{
			// Negative quantities (returns) are priced like their absolute value.
			if (qty == 1 || qty == 0)
			{
				return basePrice;
			}
			else if (qty < 0)
			{
				return GetPrice(-qty, basePrice);
			}
			else if (qty > 1)
			{
				return GetBestPriceByVolume(basePrice, qty);
			}
			return GetBestPriceByFraction(basePrice, qty);
		}

		/// <summary>
		/// Uses the highest tier not above qty. With tiers 5 and 10, qty 7 takes tier 5 and qty 3
		/// gets the base price.
		/// </summary>
		private decimal GetBestPriceByVolume(decimal basePrice, decimal qty)
		{
			decimal? price = null;
			foreach (QtyValue qv in Volume)
			{
				if (qty < qv.Qty)
				{
					break;
				}
				price = qv.Value;
			}
			if (price != null)
			{
				if (Mode == DiscountMode.Price)
				{
					return (decimal)price;
				}
				// A rebate of 10 on base 20 gives 18.00.
				return Math.Round(basePrice * (1 - ((decimal)price / 100m)), 2);
			}
			return basePrice;
		}

		/// <summary>
		/// Uses the smallest tier still above qty. With tiers 1 and 0.5, qty 0.3 takes tier 0.5.
		/// </summary>
		private decimal GetBestPriceByFraction(decimal basePrice, decimal qty)
		{
			decimal? price = null;
			foreach (QtyValue qv in Fraction)
			{
				if (qty >= qv.Qty)
				{
					break;
				}
				price = qv.Value;
			}
			if (price != null)
			{
				if (Mode == DiscountMode.Price)
				{
					return (decimal)price;
				}
				// Unlike the volume path, this result is not rounded.
				return basePrice * (1 - ((decimal)price / 100m));
			}
			return basePrice;
		}

		public void RemoveRebate(QtyValue qv)
		{
			if (_list == null)
			{
				return;
			}
			_list.Remove(qv);
			if (_list.Count == 0)
			{
				// The list goes back to null when emptied, so Count stays 0 and an empty list is
				// not serialized.
				_list = null;
			}
			QtyRemoved?.Invoke(qv);
		}

		public void AddRebate(QtyValue qv)
		{
			ListNonNull.Add(qv);
			QtyAdded?.Invoke(qv);
		}


		public override string ToString()
		{
			StringBuilder buf = new StringBuilder();
			buf.AppendLine(string.Format("{0}", this.Mode));
			if (Volume.Any())
			{
				buf.AppendLine(" - Volume -");
				foreach (var q in Volume)
				{
					buf.AppendLine(string.Format("  {0}:{1}", q.Qty, q.Value));
				}
			}
			if (Fraction.Any())
			{
				buf.AppendLine( " - Fraction -");
				foreach (var q in Fraction)
				{
					buf.AppendLine(string.Format("  {0}:{1}", q.Qty, q.Value));
				}
			}
			return buf.ToString();
		}

		public void RemoveInvalidAndDuplicate(decimal basePrice)
		{
			if (_list == null)
			{
				return;
			}

			// remove all invalid items
			_list.RemoveAll(pv => pv == null || pv.Qty == 0 || pv.Value == 0);

			if (Mode == DiscountMode.Price)
			{
				// Fraction tiers must cost more than base, and volume tiers less, otherwise they
				// are dropped.
				_list.RemoveAll(pv => pv.Qty <= 1 && pv.Value <= basePrice);
				_list.RemoveAll(pv => pv.Qty > 1 && pv.Value >= basePrice);
			}
			else if (Mode == DiscountMode.Rebate)
			{
				// In rebate mode the signs follow the same rule: a fraction surcharge is negative,
				// a volume rebate is positive.
				_list.RemoveAll(pv => pv.Qty <= 1 && pv.Value >= 0);
				_list.RemoveAll(pv => pv.Qty > 1 && pv.Value <= 0);
			}

			// remove all duplicates qty
			HashSet<decimal> buf = new HashSet<decimal>();
			// Iterates a copy because items are removed during the loop; the first entry for each
			// qty is kept.
			foreach (QtyValue pv in _list.ToArray())
			{
				if (buf.Contains(pv.Qty))
				{
					_list.Remove(pv);
				}
				else
				{
					buf.Add(pv.Qty);
				}
			}

		}

		public delegate void ListChangedDelegate(QtyValue qv);
		#endregion

		public enum DiscountMode
		{
			Price = 1,
			Rebate = 2
		}
	}
}
