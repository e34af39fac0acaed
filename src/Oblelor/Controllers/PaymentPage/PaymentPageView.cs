using System.Collections.Generic;
using Pos.Shared;
using WebSite;

namespace Oblelor.Controllers.PaymentPage
{
	/// <summary>
	/// Either RedirectUrl is set and the client should navigate there, or the page fields are
	/// filled. GetView's early returns leave everything but RedirectUrl empty.
	/// </summary>
	public class PaymentPageView
	{
		public string RedirectUrl;

		public List<GiftAmount> GiftCards { get; set; }

		public decimal Total { get; set; }
		public decimal TotalToPaid { get; set; }

		public class PaymentMethodWithLabel
		{
			public string PaymentMethod { get; set; }
			public string Label { get; set; }

			public string MoreInformation { get; set; }

			public bool DisplayCreditCard { get; set; }

			public PaymentMethodWithLabel(PaymentMethod paymentMethod, string label, string moreInformation = null)
			{
				// Sent as the enum name, the same text Complete parses back with Enum.Parse.
				PaymentMethod = paymentMethod.ToString();
				Label = label;
				MoreInformation = moreInformation;
			}
		}
		
		public string RecaptchaSiteKey { get; set; }

		public List<PaymentMethodWithLabel> PaymentMethods { get; } = new List<PaymentMethodWithLabel>();

		public bool DisplayShipping { get; set; }

		public InternetOrder Order { get; set; }

		public bool IncludeFacebookScript { get; set; }

		public bool DisplayGiftCard { get; set; }
	}
}
