using Oblelor;
using Pos.Shared;
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;

namespace Pos.Shared {
	/// <summary>
	/// Fee fields paired as Fee and Free: the Free value is the amount from which that fee is
	/// waived.
	/// </summary>
	public class TransportSchedule {
        /// <summary>
        /// Matches an address by country, optional region list and optional postal prefixes; a null
        /// region or postal list matches all.
        /// </summary>
        public class ShippingFeeException {
			public List<string> CountryCodes;
			public List<string> RegionCodes;
			public List<string> PostalCodes;
			public decimal ShippedFee;
			public decimal ShippedFree;
        }
        
		public const string SettingTag = "TransportSchedule";
		public int Id;
		public const int IdDefault = 1;

		public Bilingual Title;
		public int IdCategory;
		public int IdGroup;

		public bool InStoreCanBePickup;
		public decimal InStoreFee;
		public decimal InStoreFree;

		public bool DropLocationsCanBePickup;
		public decimal DropLocationsFee;
		public decimal DropLocationsFree;

		public bool ShippedCanBe;
		public decimal ShippedPreparationFee;
        public decimal ShippedPreparationFree;
        public decimal ShippedFee;
		public decimal ShippedFeePercentage;
        public decimal ShippedFree;
		public bool ShippedFeeToBeConfirmed;
		public List<ShippingFeeException> ShipExceptions;

		public bool CanShippedLocal;
		public decimal ShippedLocalFee;
		public decimal ShippedLocalFree;
		public decimal ShippedLocalPreparationFee;
        public decimal ShippedLocalPreparationFree;

		public bool HasPreparationFee => DropLocationsFee > 0 || InStoreFee > 0 || ShippedLocalPreparationFee > 0 || ShippedPreparationFee > 0;
        public static bool PreparationFeeEnable => All.Any(p => p.HasPreparationFee);

        Dictionary<string, decimal> ProvincesFees;
        Dictionary<string, decimal> CountriesFees;

        public static List<TransportSchedule> All;

        public static void ParseAll(string strSchedules) {
			List<TransportSchedule> all;
            if (!string.IsNullOrWhiteSpace(strSchedules))
                all = Newtonsoft.Json.JsonConvert.DeserializeObject<List<TransportSchedule>>(strSchedules);
            else
                all = new List<TransportSchedule>();
			// With no saved schedules, one default schedule is created: shipping 10, free from
			// 100.
			if(all.Count == 0) {
				var trans = new TransportSchedule();
				trans.Id = IdDefault;
				trans.ShippedFee = 10;
                trans.ShippedFree = 100;
				all.Add(trans);
			}
			All = all;
		}

        /// <summary>
        /// Combines the schedules of all cart items: an option is offered only when every schedule
        /// allows it, and the highest fee applies.
        /// </summary>
        public static TransportSchedule Merge(IEnumerable<TransportSchedule> transportSchedules, Address address)
        {
            if (transportSchedules == null)
                return null;
			var schedules = transportSchedules.ToArray();
			var merged = new TransportSchedule();

			merged.InStoreCanBePickup =schedules.All(t => t.InStoreCanBePickup);
			if(merged.InStoreCanBePickup) {
				merged.InStoreFee = schedules.Max(t => t.InStoreFee);
				// The free threshold is set only if every schedule with a fee also has a
				// threshold; otherwise it stays 0.
				if(schedules.All(t => t.InStoreFree > 0 ||t.InStoreFee == 0))
					merged.InStoreFree = schedules.Max(t => t.InStoreFree);
            }

            merged.DropLocationsCanBePickup = schedules.All(t => t.DropLocationsCanBePickup);
            if (merged.DropLocationsCanBePickup)
            {
                merged.DropLocationsFee = schedules.Max(t => t.DropLocationsFee);
                if (schedules.All(t => t.DropLocationsFree > 0 || t.DropLocationsFee == 0))
                    merged.DropLocationsFree = schedules.Max(t => t.DropLocationsFree);
            }

            merged.ShippedCanBe = schedules.All(t => t.ShippedCanBe);
			if(merged.ShippedCanBe) {
				// Shipping fee and threshold use the address exceptions, so the same schedules
				// give different results per address.
				merged.ShippedFee = schedules.Max(t => t.GetShippedFee(address));
				// This check reads the base ShippedFee and ShippedFree, not the exception values.
				if(schedules.All(t => t.ShippedFree > 0 || t.ShippedFee == 0))
                    merged.ShippedFree = schedules.Max(t => t.GetShippedFree(address));
                merged.ShippedPreparationFee = schedules.Max(t => t.ShippedPreparationFee);
				if(schedules.All(t => t.ShippedPreparationFree > 0 || t.ShippedPreparationFee == 0)) {
                    merged.ShippedPreparationFree = schedules.Max(t => t.ShippedPreparationFree);
                }
            }

            merged.CanShippedLocal = schedules.All(t => t.CanShippedLocal);
			if(merged.CanShippedLocal) {
				merged.ShippedLocalFee = schedules.Max(t => t.ShippedLocalFee);
                if (schedules.All(t => t.ShippedLocalFree > 0 || t.ShippedLocalFee == 0))
                    merged.ShippedLocalFree = schedules.Max(t => t.ShippedLocalFree);
                merged.ShippedLocalPreparationFee = schedules.Max(t => t.ShippedLocalPreparationFee);
                if (schedules.All(t => t.ShippedLocalPreparationFree > 0 || t.ShippedLocalPreparationFee == 0))
                {
                    merged.ShippedLocalPreparationFree = schedules.Max(t => t.ShippedLocalPreparationFree);
                }
            }

            return merged;
        }
        private decimal GetShippedFee(Address address)
        {
            if (ShipExceptions == null)
                return ShippedFee;
            // The first matching exception wins, so list order matters.
            foreach (var ex in ShipExceptions)
            {
                if (ex.CountryCodes != null && ex.CountryCodes.Contains(address.CountryCode))
                {
                    if (ex.RegionCodes == null || ex.RegionCodes.Contains(address.RegionCode))
                    {
                        if (ex.PostalCodes != null)
                        {
							// Address postal code is normalized the same way Normalized stores
							// prefixes, so both sides compare alike.
							if (!ex.PostalCodes.Any(z => Util.NormalizedPostalCode(address.PostalCode).StartsWith(z)))
								continue;
                        }
                        return ex.ShippedFee;
                    }
                }
            }
			return ShippedFee;
        }
        private decimal GetShippedFree(Address address) {
            if (ShipExceptions == null)
                return ShippedFree;
            foreach (var ex in ShipExceptions)
            {
                if (ex.CountryCodes != null && ex.CountryCodes.Contains(address.CountryCode))
                {
                    if (ex.RegionCodes == null || ex.RegionCodes.Contains(address.RegionCode))
                    {
                        if (ex.PostalCodes != null)
                        {
							if(!ex.PostalCodes.Any(z => Util.NormalizedPostalCode(address.PostalCode).StartsWith(z)))
								continue;
                        }
                        return ex.ShippedFree;
                    }
                }
            }
			return ShippedFree;
        }

		/// <summary>
		/// Union of options across all schedules, unlike Merge which requires every schedule.
		/// </summary>
		public static IEnumerable<DeliveryOption> GetDeliveryOptions(IDatabase db) {
			var set = new HashSet<DeliveryOption>();
			foreach(var trans in All) {
				if(trans.InStoreCanBePickup) set.Add(DeliveryOption.Instore);
				if(trans.ShippedCanBe) set.Add(DeliveryOption.Shipped);
				if(trans.CanShippedLocal) set.Add(DeliveryOption.LocalDelivery);
				if(trans.DropLocationsCanBePickup) set.Add(DeliveryOption.DropLocation);
			}
			return set;
		}

        /// <summary>
        /// Reparses the setting on every call and replaces All.
        /// </summary>
        public static List<TransportSchedule> Find() {
            ParseAll(Settings.Current.Get(SettingTag, null));
            return All;
        }

		public void Normalized() {
			if(ShipExceptions != null) {
				// Exceptions without countries can never match and are dropped.
				ShipExceptions.RemoveAll(ex => ex.CountryCodes == null || ex.CountryCodes.Count == 0);
				foreach(var ex in ShipExceptions) {
					if(ex.CountryCodes != null) {
						for(var i = 0; i < ex.CountryCodes.Count; i++)
							ex.CountryCodes[i] = ex.CountryCodes[i].ToUpper();
					}
					if(ex.RegionCodes != null) {
						for(var i = 0; i < ex.RegionCodes.Count; i++)
							ex.RegionCodes[i] = ex.RegionCodes[i].ToUpper();
					}
					if(ex.PostalCodes != null) {
						for(var i = 0; i < ex.PostalCodes.Count; i++)
							ex.PostalCodes[i] = Util.NormalizedPostalCode(ex.PostalCodes[i]);
					}
				}
			}

		}

		/// <summary>
		/// Normalizes before saving so stored codes are upper case and postal codes normalized.
		/// </summary>
		public static void Save(List<TransportSchedule> all) {
			foreach(var trans in all)
				trans.Normalized();
			var json = Newtonsoft.Json.JsonConvert.SerializeObject(all);
			Settings.Current.Update(SettingTag, json);
			All = all;
		}
    }
}
