using Oblelor;
using Oblelor.Admin.Models;
using System.Drawing.Imaging;

namespace Pos.Shared {
	public class DeliveryOptionExt {
		[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
		public DeliveryOption Option;

		public DeliveryOptionExt(DeliveryOption o) {
			Option = o;
		}
		/// <summary>
		/// The numeric enum value, so renumbering DeliveryOption changes stored ids.
		/// </summary>
		public int Id => (int)Option;
		public string Name {
			get {
				switch(Option) { 
					case DeliveryOption.CashAndCarry: return Translation.GetText("CashAndCarry");
                    case DeliveryOption.Instore: return Translation.GetText("PickupInStore");
					case DeliveryOption.Shipped: return Translation.GetText("ShipByMail");
					case DeliveryOption.Carrier: return Translation.GetText("Carrier");
					case DeliveryOption.DropLocation: return Translation.GetText("DropLocation");
                    case DeliveryOption.LocalDelivery: return Translation.GetText("LocalDelivery");
				}
				// Options without a translation fall back to the enum name.
				return Option.ToString();
			}
		}
		public override string ToString() {
			return Name;
		}
	}

	public class DeliveryInfo {
		public string Text { get; set; }
		public DeliveryOption DeliveryOption { get; set; }
		public int PickupNip { get; set; }

	}
}
