using Pos.Shared;
using System;
using System.Runtime.Serialization;

namespace Pos.Shared {
	[DataContract]
	public class TransactionLine {
		[DataMember(Order = 1)]
		public long Id;
		[DataMember(Order = 2)]
		public string NotePrint;
		[DataMember(Order = 3)]
		public int IdProduct { get; set; }
		[DataMember(Order = 4)]
		public string ProductCode { get; set; }
		[DataMember(Order = 5)]
		public string Desc { get; set; }
		[DataMember(Order = 6)]
		public decimal Qty { get; set; }
		[DataMember(Order = 7)]
		public decimal UnitPrice { get; set; }
		[DataMember(Order = 8)]
		public decimal Discount { get; set; }
		[DataMember(Order = 9)]
		public char TaxCode { get; set; }
		[DataMember(Order = 10)]
		public decimal Tax1 { get; set; }
		[DataMember(Order = 11)]
		public decimal Tax2 { get; set; }

		/// <summary>
		/// Orders 12, 17 and 18 are unused; keep the existing numbers fixed so serialized lines
		/// stay readable.
		/// </summary>
		[DataMember(Order = 13)]
		public decimal InvBefore { get; set; }
		[DataMember(Order = 14)]
		public decimal CalculatedDiscount { get; set; }
		[DataMember(Order = 15, EmitDefaultValue = false)]
		public string PromotionalCodeUsed { get; set; }
		[DataMember(Order = 16, EmitDefaultValue = false)]
		public int IdCustomerWishlist { get; set; }

        /// <summary>
        /// Rounded to 2 places after the discount, e.g. 3 x 1.335 - 0.50 = 3.505 gives 3.51
        /// (midpoint to even: 3.505 -&gt; 3.50 under default banker's rounding).
        /// </summary>
        public decimal SubTotal => Math.Round(UnitPrice * Qty - Discount, 2);
        [DataMember(Order = 19, EmitDefaultValue = false)]
        public int IdPromotion { get; set; }
        [DataMember(Order = 20, EmitDefaultValue = false)]
        public int PointMultiplier { get; set; }
        [DataMember(Order = 21)]
        public string Employee { get; set; }
        [DataMember(Order = 22)]
        public decimal Cost { get; set; }

        /// <summary>
        /// A stored Cost wins; zero falls back to the product cost times Qty, and to 0 when the
        /// product is null.
        /// </summary>
        public decimal GetCostTotal(Product product) => Cost != 0m ? Cost : (product?.CostTotal ?? 0) * Qty;
        /// <summary>
        /// The quotient of Cost by Qty is made positive, so a negative line still yields a positive
        /// unit cost; Qty of zero goes through SafeDivision.
        /// </summary>
        public decimal GetCostUnit(Product product) => Cost != 0m ? Math.Abs(Util.SafeDivision(Cost, Qty)) : product?.CostTotal??0;

        /// <summary>
        /// Looked up on each access from the product cache by IdProduct, not stored on the line.
        /// </summary>
        public Product Product => Product.Cache(IdProduct);

		public override string ToString() {
			return $"{Qty} {Product}";
		}
	}
}
