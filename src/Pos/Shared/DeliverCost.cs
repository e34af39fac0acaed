using Oblelor;
using Oblelor.Admin.Models;
using Pos.Shared;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Pos.Shared {
	public class DeliverCosts {
		public TransportSchedule Schedule;

		public Dictionary<DeliveryOption, DeliverCost> Options = new Dictionary<DeliveryOption, DeliverCost>();
        /// <summary>
        /// Returns null when the option was not priced.
        /// </summary>
        public DeliverCost GetCost(DeliveryOption deliveryOption) {
            if (Options.TryGetValue(deliveryOption, out var t))
                return t;
            return null;
        }
    }

    [DataContract]
	public class DeliverCost {
		[DataMember(Order = 1)]
		public decimal ShippingBaseCost;
        [DataMember(Order = 2)]
		public decimal ShippingBaseCostFreeAt;
        [DataMember(Order = 3)]
		public decimal ShippingExtraCost;
		[DataMember(Order = 4)]
		public decimal PreparationFee;
		[DataMember(Order = 5)]
		public decimal PreparationFeeFreeAt;
		/// <summary>
		/// Order numbers 6 and 7 are unused; keep existing numbers fixed for serialized data.
		/// </summary>
		[DataMember(Order = 8)]
		public bool ToBeConfirmed;
	}
}
