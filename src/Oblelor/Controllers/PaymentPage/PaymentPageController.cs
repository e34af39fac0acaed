using System;
using System.Collections.Generic;
using System.Linq;
using Oblelor;
using Oblelor.Gateway.PayPal;
using Oblelor.Gateway.Bambora;
using Oblelor.Modules.Recaptcha;
using Pos;
using Pos.Shared;
using WebSite;
using WebSite.Gateway;
using WebSite.Gateway.Bambora;
using WebSite.Gateway.Square;
using WebSite.Gateway.Sezzle;

namespace Oblelor.Controllers.PaymentPage
{
	/// <summary>
	/// Drives the payment page for one order. It lists the payment methods, applies gift cards and
	/// runs the chosen payment. GetView may replace _order with a fresh copy loaded from the
	/// database.
	/// </summary>
	public class PaymentPageController
	{
		public class PaymentErrorException : OblelorException
		{
			public PaymentErrorException(string message) : base(Translation.GetText("PaymentError") + " : " + message)
			{
			}
		}

		/// <summary>
		/// Configured with 5 per hour per IP. Only invalid or unknown numbers punch it, so empty,
		/// expired or inactive cards do not count.
		/// </summary>
		private static readonly RateLimiter RateLimiterAddGiftCard = new RateLimiter(5, TimeSpan.FromHours(1));

		/// <summary>
		/// Static, so the limit is read from settings once, when the class is first used, and is
		/// shared by all requests. The keys are the IP, the order id and CustomerIdentifier.
		/// </summary>
		private static readonly RateLimiter
			PaymentRateLimiter = new RateLimiter(Pos.Shared.Settings.Current.PaymentOnlineMaxTriedPerHour, TimeSpan.FromHours(1))
			{
				LogName = "purchase-ban"
			};

		private readonly IDatabase _db;
		private readonly ISettingsServer _settingsServer;
		private InternetOrder _order;
		private string _ipAddress;
		private ISettings Settings => this._db.Settings;

		public decimal AmountToPay => this._order.TotalToPaid;

		public PaymentPageController(InternetOrder order, IDatabase db, ISettingsServer settingsServer)
		{
			this._order = order;
			Culture.Lang = this._order.Lang;
			this._db = db;
			this._settingsServer = settingsServer;
		}

		/// <summary>
		/// Returns either a RedirectUrl with nothing else filled, or the full page data. It may
		/// save or confirm the order along the way.
		/// </summary>
		public PaymentPageView GetView(bool recalculateOrder)
		{
			var view = new PaymentPageView();
			// Reloaded so that the status and totals come from the database. An order with Id 0 is
			// used as passed.
			if (this._order.Id != 0)
			{
				this._order = InternetOrder.Select(this._order.Id);
			}

			// Checked before the status, so a confirmed order goes to the confirmation page rather
			// than back to the cart.
			if (this._order.IsAlreadyConfirmed())
			{
				view.RedirectUrl = OnlineCart.GetConfirmationUrl();
				return view;
			}
			if (this._order.Status != InternetOrderStatus.InProgress)
			{
				view.RedirectUrl = OnlineCart.GetCartUrl();
				return view;
			}
			if (this._order.IsEmpty)
			{
				UserMessage.AddMessage(MsgCategory.Info, "Panier vide");
				view.RedirectUrl = OnlineCart.GetCartUrl();
				return view;
			}

			Customer customer = this._order.Customer;
			if (customer == null)
			{
				UserMessage.AddMessage(MsgCategory.Info, "Identification incomplète");
				view.RedirectUrl = OnlineCart.GetCheckoutUrl();
				return view;
			}

			// GiftCardAdd and GiftCardRemove pass false. Only the first page load recalculates.
			if (recalculateOrder)
			{
				this._order.Recalculate();
			}
			view.Order = this._order;
			view.Total = this._order.Total;
			view.TotalToPaid = this._order.TotalToPaid;

			// Saved before any branch below can confirm the order or change its delivery.
			this._order.Save("pre-paiement");

			// When there is nothing to pay, or payment is turned off server-wide, the order is
			// confirmed with no method, a zero amount and a zero id, and the page is skipped.
			if (!this._order.HasToBePaid || this._settingsServer.DoNoRequestPayement)
			{
				this._order.SetAsConfirmed(PaymentMethod.Unspecified, 0M, 0L);
				view.RedirectUrl = OnlineCart.GetConfirmationUrl(customer.Lang);
				return view;
			}

			view.IncludeFacebookScript = !string.IsNullOrWhiteSpace(this._settingsServer.FacebookPixel);

			// remove the delivery option if the site doesn't accept that
			if (!this._db.Stores.CanShipByMail())
			{
				// Only an order set to ship by mail is changed and saved. Shipping is hidden in
				// both cases.
				if (this._order.IsShippedByMail)
				{
					// store pickup is the only available option
					this._order.Delivery = DeliveryOption.StorePickup;
					this._order.Save("no store ship", true, true);
				}
				view.DisplayShipping = false;
			}
			else
			{
				view.DisplayShipping = true;
			}

			// For example, with Amex accepted the label reads "Visa/MasterCard/American Express".
			string cardLabel = "Visa/MasterCard" + (this._settingsServer.AcceptPaymentAmex ? "/American Express" : String.Empty);
			// Bambora, Moneris and Square exclude each other: only the first one enabled, in this
			// order, is offered. PayPal Pro can still appear alongside it.
			if (this._settingsServer.Bambora?.Enable ?? false)
			{
				view.PaymentMethods.Add(new PaymentPageView.PaymentMethodWithLabel(PaymentMethod.BamboraOnline,
					cardLabel) { DisplayCreditCard = true });
			}
			else if (this._settingsServer.MonerisEnable)
			{ 
				view.PaymentMethods.Add(new PaymentPageView.PaymentMethodWithLabel(PaymentMethod.MonerisOnline,
					cardLabel) { DisplayCreditCard = true });
			}
			else if(this._settingsServer.SquareEnable)
			{
				view.PaymentMethods.Add(new PaymentPageView.PaymentMethodWithLabel(PaymentMethod.Square,
					"Square - " + cardLabel));
			}

			var paypalSetting = new PayPalProSettings(Settings);
			if (paypalSetting.IsEnable)
			{
				view.PaymentMethods.Add(new PaymentPageView.PaymentMethodWithLabel(PaymentMethod.PayPalPro,
					cardLabel) { DisplayCreditCard = true });
			}

			// Offered when either a merchant id or an API password is set, but ProcessPayPal
			// refuses to run without the merchant id.
			if (!string.IsNullOrWhiteSpace(this._settingsServer.PayPal) ||
				!string.IsNullOrWhiteSpace(this._settingsServer.PayPalApiPassword))
			{
				string paypalLabel = Translation.GetText("PaymentPayPalLabel", "PayPal - Visa/MasterCard");
				view.PaymentMethods.Add(new PaymentPageView.PaymentMethodWithLabel(PaymentMethod.PayPal, paypalLabel,
					Translation.GetText("PaymentPayPalInstruction")));
			}

			if (this._settingsServer.AcceptPaymentInteractEmail)
			{
				// Format arguments: {0} is the Interac email, {1} the amount to pay as currency,
				// {2} the order id string.
				var instruction = string.Format(Translation.GetText("InteracTransferInstruction"),
					this._settingsServer.PaymentInteractEmail, Pos.Shared.Util.AmountToCurrency(view.TotalToPaid), this._order.IdStr);
				view.PaymentMethods.Add(new PaymentPageView.PaymentMethodWithLabel(PaymentMethod.InteracTransfer,
					Translation.GetText("PaymentInteracTransfer"), instruction));
			}

			if (this._settingsServer.SezzelEnable)
			{
				view.PaymentMethods.Add(new PaymentPageView.PaymentMethodWithLabel(PaymentMethod.Sezzle,
					PaymentMethod.Sezzle.ToString(),
					Translation.GetText("PaymentSezzleInstruction")));
			}

			if (this._settingsServer.AcceptPaymentNet30Days)
			{
				view.PaymentMethods.Add(new PaymentPageView.PaymentMethodWithLabel(PaymentMethod.Net30Days,
					Translation.GetText("PaymentNet30Days"),
					Translation.GetText("PaymentNet30DaysInstruction")));
			}

			if (view.PaymentMethods.Count == 0)
			{
				// When there is no payment, we must confirm the order without prompting the client
				this._order.SetAsConfirmed(PaymentMethod.Unspecified, 0M, 0L);
				view.RedirectUrl = OnlineCart.GetConfirmationUrl(customer.Lang);
				return view;
			}

			// The site key is sent only when captcha is enabled and a key exists. CheckRecaptcha
			// looks only at Enable.
			RecaptchaSettings captchaSetting = this._settingsServer.GetRecaptchaSettings();
			if (captchaSetting.Enable && !string.IsNullOrWhiteSpace(captchaSetting.SiteKey))
			{
				view.RecaptchaSiteKey = captchaSetting.SiteKey;
			}

			view.DisplayGiftCard = !Settings.HideGiftCards;
			view.GiftCards = this._order.GiftCards;
			return view;
		}

		/// <summary>
		/// Validates a gift card, applies it to the order and returns a new view without
		/// recalculating.
		/// </summary>
		public PaymentPageView GiftCardAdd(string cardNumber, string ipAddress)
		{
			// The block is checked before any validation, so a blocked IP learns nothing about
			// whether a number exists.
			if (RateLimiterAddGiftCard.IsBlocked(ipAddress))
				throw new OblelorValidationException("Blocked", "Security");

			if (!UtilGift.IsGiftCard(cardNumber))
			{
				RateLimiterAddGiftCard.Punch(ipAddress, cardNumber);
				throw new OblelorValidationException("GiftCardNumberInvalid", Translation.GetText("GiftCardInvalid"));
			}

			GiftCardInfo giftCardInfo = GiftTransaction.GetGiftCardInfo(cardNumber);
			if (giftCardInfo == null)
			{
				RateLimiterAddGiftCard.Punch(ipAddress, cardNumber);
				throw new OblelorValidationException("GiftCardDoNotExist", Translation.GetText("GiftCardDoNotExist"));
			}

			if (giftCardInfo.Balance == 0)
			{
				throw new OblelorValidationException("GiftCardEmpty", Translation.GetText("GiftCardEmpty"));
			}

			if (giftCardInfo.IsExpired)
			{
				throw new OblelorValidationException("GiftCardExpired", string.Format(Translation.GetText("GiftCardExpired"), giftCardInfo.ValidTo.Value.ToString("D")));
			}

			if (!giftCardInfo.IsActive)
			{
				throw new OblelorValidationException("GiftCardNotActive", string.Format(Translation.GetText("GiftCardNotActive"), giftCardInfo.ValidFrom.Value.ToString("D")));
			}

			if (_order.GiftCards == null)
			{
				_order.GiftCards = new List<GiftAmount>();
			}

			// A number already on the order cannot be added again; the match ignores case.
			if (_order.GiftCards.Any(c => string.Equals(c.Number, cardNumber, StringComparison.CurrentCultureIgnoreCase)))
			{
				throw new OblelorValidationException("GiftCardAlreadyAdded", string.Format(Translation.GetText("GiftCardAlreadyAdded"), cardNumber));
			}

			// Never applies more than is left to pay. For example, 30.00 left with a 50.00 balance
			// applies 30.00, and 80.00 left applies 50.00.
			decimal amountToUse = Math.Min(this._order.TotalToPaid, giftCardInfo.Balance);
			var giftCard = new GiftAmount
			{
				Number = cardNumber, Amount = amountToUse
			};
			this._order.GiftCards.Add(giftCard);
			this._order.Save($"Gift card added #{cardNumber} for {giftCardInfo.Balance:c}", false, true);
			return GetView(false);
		}

		public PaymentPageView GiftCardRemove(string cardNumber)
		{
			// Saves only when a card was actually removed. A null list or an unknown number just
			// returns the view.
			if (_order.GiftCards?.RemoveAll(g => g.Number == cardNumber) > 0)
			{
				_order.Save("remove gift", true, true);
			}

			return GetView(false);
		}

		/// <summary>
		/// Rate-limit key for the customer. With a null order it is just "Customer".
		/// </summary>
		public string CustomerIdentifier => $"Customer{_order?.IdCustomer}";
		
		private void ValidateCreditCard(CreditCard card)
		{
			if (card == null)
			{
				throw new OblelorException("Credit card information is not supplied");
			}
			card.Validate();
		}

		/// <summary>
		/// Skipped when the settings are missing or disabled. A missing token or a failed
		/// verification throws. Any other error, such as the verify call itself failing, is logged
		/// and the payment goes ahead.
		/// </summary>
		private void CheckRecaptcha(string token)
		{
			RecaptchaSettings recaptchaSettings = _settingsServer.GetRecaptchaSettings();
			if (recaptchaSettings == null || !recaptchaSettings.Enable)
			{
				return;
			}

			if (string.IsNullOrWhiteSpace(token))
			{
				throw new OblelorErrorException("CaptchaFailed", "The token provided is missing");
			}
			try
			{
				if (recaptchaSettings.Validate(token) == false)
				{
					throw new OblelorErrorException("CaptchaFailed", "The token provided failed verification by Google");
				}
			}
			catch (OblelorErrorException)
			{
				// Rethrown so the failed-verification error is not swallowed by the general catch
				// below.
				throw;
			}
			catch (Exception e)
			{
				ExceptionLog.Log("Error while validating the captcha", e);
				// we cannot verify the captcha, continue to the payment
			}
		}

		/// <summary>
		/// Order of steps: check the captcha, then the rate limits on IP, order and customer, then
		/// run the payment under a per-order lock.
		/// </summary>
		public PaymentPageView Complete(PaymentMethodAndCard paymentMethodAndCard, string ipAddress)
		{
			if (paymentMethodAndCard == null || string.IsNullOrWhiteSpace(paymentMethodAndCard.PaymentMethod))
			{
				throw new OblelorException("PaymentMethod is not specified");
			}

			// Stored so the gateways and ReportPaymentFailure can read it.
			this._ipAddress = ipAddress;

			this.CheckRecaptcha(paymentMethodAndCard.ReCaptchaToken);

			// preventing hackers
			if (PaymentRateLimiter.IsBlocked(ipAddress) || PaymentRateLimiter.IsBlocked(this._order.IdStr) ||
				PaymentRateLimiter.IsBlocked(CustomerIdentifier))
			{
				throw new OblelorErrorException("Blocked",
					string.Format(Translation.GetText("PaymentBlockTooManyFailure0"), PaymentRateLimiter.PerTimeSpan.TotalHours));
			}

			// Throws on text that is not a PaymentMethod name. Enum.Parse is case-sensitive here.
			var paymentMethod = (PaymentMethod)Enum.Parse(typeof(PaymentMethod), paymentMethodAndCard.PaymentMethod);
			
			// prevent many payment at the same time
			lock (String.Intern(this._order.IdStr))
			{
				// String.Intern returns one shared instance per order id text, so concurrent
				// requests for the same order wait on the same lock.
				return ProcessPayment(paymentMethodAndCard, paymentMethod);
			}
		}

		private PaymentPageView ProcessPayment(PaymentMethodAndCard paymentMethodAndCard, PaymentMethod paymentMethod)
		{
			// A zero total needs no gateway and goes straight to confirmation.
			decimal totalToPaid = this._order.TotalToPaid;

			PaymentPageView view = new PaymentPageView();
			if (totalToPaid == 0M)
			{
				view.RedirectUrl = OnlineCart.GetConfirmationUrl();
				return view;
			}
			
			this._order.Save("Payment");
		
			switch (paymentMethod)
			{
				case PaymentMethod.Sezzle:
					if (!this._settingsServer.SezzelEnable)
						throw new OblelorException("Payment method Sezzle is not enable");
					var session = SezzleSession.CreateSezzleSession(this._order, totalToPaid);
					view.RedirectUrl = session.Order.CheckoutUrl;
					break;

				case PaymentMethod.PayPalPro:
					ValidateCreditCard(paymentMethodAndCard.Card);
					view.RedirectUrl = ProcessPayPalPro(paymentMethodAndCard.Card, totalToPaid);
					break;

				case PaymentMethod.PayPal:
					view.RedirectUrl = ProcessPayPal(paymentMethod, totalToPaid);
					break;

				case PaymentMethod.BamboraOnline:
				{
					var card = paymentMethodAndCard.Card;
					ValidateCreditCard(card);
					view.RedirectUrl = this.PaymentWithBambora(card, totalToPaid);
					break;
				}

			    case PaymentMethod.MonerisOnline:
				{
					if (!this._settingsServer.MonerisEnable)
						throw new OblelorException("Payment method Moneris Online is not enable");

					var card = paymentMethodAndCard.Card;
					this.ValidateCreditCard(card);
					view.RedirectUrl = PaymentWithMoneris(totalToPaid, card);
					break;
				}

			    case PaymentMethod.Square:
				{
					var square = new SquareWrapper();
					view.RedirectUrl = square.Checkout(this._order);
					break;
				}

				// Offline methods confirm the order at once without collecting money. Each is
				// refused when its setting is off, even if the client posts it.
				case PaymentMethod.InteracTransfer:
				case PaymentMethod.Net30Days:
				{
					if (paymentMethod == PaymentMethod.InteracTransfer && !this._settingsServer.AcceptPaymentInteractEmail)
						throw new OblelorException("Payment method Interac transfer is not enable");
					if (paymentMethod == PaymentMethod.Net30Days && !this._settingsServer.AcceptPaymentNet30Days)
						throw new OblelorException("Payment method Net 30 days is not enable");
					this._order.SetAsConfirmed(paymentMethod);
					view.RedirectUrl = OnlineCart.GetConfirmationUrl();
					break;
				}

			    default:
				{
					throw new OblelorException($"Payment method not support {paymentMethod}");
				}
			}

			return view;
		}

		private string ProcessPayPalPro(CreditCard card, decimal totalToPaid)
		{
			var paypalSetting = new PayPalProSettings(Settings);

			var checkout = new PayPalPro(paypalSetting);
			SaleResponse response = checkout.ProcessPayment(totalToPaid, card, _order);
			if (response.Approved)
			{
				_order.SetAsConfirmed(PaymentMethod.PayPal, response.TotalAmount, 0L,
					response.OnlineCardValidation);
				return OnlineCart.GetConfirmationUrl();
			}

			// Prefers the card validation message and falls back to the response message.
			var message = response.OnlineCardValidation?.Message ?? response.Msg;
			throw new PaymentErrorException(message);
		}
		
		private string ProcessPayPal(PaymentMethod paymentMethod, decimal totalToPaid)
		{
			string paypalMerchantId = this._settingsServer.PayPal;
			if (String.IsNullOrWhiteSpace(paypalMerchantId))
			{
				throw new OblelorException("Paypal not configured properly / Paypal n'est pas configuré correctement; contacter l'entreprise");
			}
			
			this._order.SetAsConfirmed(paymentMethod);

			//Url to be redirected is the PayPal with item details as Query string
			return String.Format(
					"https://www.paypal.com/cgi-bin/webscr?cmd=_xclick&business={0}&amount={1}&invoice={2}" +
					"&currency_code=CAD&item_name=Total-Panier&item_number=1&return={3}",
					paypalMerchantId, Util.AmountToString(totalToPaid), this._order.Id, UtilUrl.UrlWithDomain(OnlineCart.GetConfirmationUrl()));
		}

		/// <summary>
		/// Any failure, a decline included, punches the payment rate limiter before the exception
		/// is rethrown.
		/// </summary>
		private string PaymentWithMoneris(decimal totalToPaid, CreditCard card)
		{
			try
			{
				// total to paid is used, not order to paid
				var moneris = new WebSite.Moneris();
				OnlineCardValidation result = moneris.ProcessPayment(totalToPaid, card, this._order, this._ipAddress);
				if (!result.IsApproved)
				{
					throw new PaymentErrorException(result.Message);
				}

				// Payment success....
				UserMessage.AddMessage(MsgCategory.Success, "Paiement Complété",
					string.Format("Votre paiement de {0:c} a été complété avec Moneris. Confirmation #{1}", totalToPaid,
						result.ApprovalCode));

				//Insert Order details
				this._order.SetAsConfirmed(PaymentMethod.MonerisOnline, totalToPaid, result.ResponseCode, result);

				//payment completed, continue
				return OnlineCart.GetConfirmationUrl();
			}
			catch (System.Exception)
			{
				ReportPaymentFailure();
				throw;
			}
		}
		/// <summary>
		/// Only failures inside the try count toward the payment rate limit. The settings check and
		/// the card validation above it do not.
		/// </summary>
		private string PaymentWithBambora(CreditCard card, decimal totalToPaid)
		{

			if (_settingsServer.Bambora == null || !_settingsServer.Bambora.Enable)
		        throw new OblelorException("Payment method Bambora is not enable");

			// used during unit testing
			if (_settingsServer.Bambora.MerchantId == 12345)
			{
				var validation = new OnlineCardValidation
				{
					ApprovalCode = "12345", 
					IsCVDValid = UtilWeb.RandomBool(), 
					IsPostalCodeValid = UtilWeb.RandomBool()
				};
				if (Pos.Shared.Settings.Current.Bambora.ValidateAddress)
				{
					validation.IsAddressValid = UtilWeb.RandomBool();
				}
				
				validation.IsCVDValid = UtilWeb.RandomBool();
				_order.SetAsConfirmed(PaymentMethod.BamboraOnline, totalToPaid, 12345L, validation);
				return OnlineCart.GetConfirmationUrl();
			}

			ValidateCreditCard(card);

			try
			{
				if (_settingsServer.Bambora.Secure3D)
				{
					return ProcessBambora3dSecure(card, totalToPaid);
				}

				return ProcessBamboraLegacy(card, totalToPaid);
			}
			catch
			{
				ReportPaymentFailure();
				throw;
			}

		}

		/// <summary>
		/// With 3-D Secure the gateway may return a RedirectUrl for a challenge. In that case the
		/// order is not confirmed here, and the client is sent there with the return set to
		/// /gateway/bambora.
		/// </summary>
		private string ProcessBambora3dSecure(CreditCard creditCard, decimal amountToPay)
		{
			WebSite.Gateway.Bambora.BamboraSettings bamboraConfig = Pos.Shared.Settings.Current.Bambora;
			// Build return to the gateway page
			var returnUrl = new Uri(new Uri(Pos.Shared.Settings.Current.WebSite), "/gateway/bambora");
				
			// The path is absolute, so it replaces any path in the WebSite setting.
			bamboraConfig.UrlRedirectAfterPayment = returnUrl.ToString();

			var payment = new WebSite.Gateway.Bambora.Bambora3dSecure(bamboraConfig);

			var result = payment.Payment(_order, creditCard, amountToPay, _ipAddress);
			if(result.RedirectUrl != null)
				return result.RedirectUrl;

			if (!(result.Validation?.IsApproved ?? false))
				throw new PaymentErrorException(result.Validation?.Message);

			// Payment success....
			
			this._order.SetAsConfirmed(PaymentMethod.BamboraOnline, amountToPay, 0L, result.Validation);
			return OnlineCart.GetConfirmationUrl(_order.Customer.Lang);
		}

		private string ProcessBamboraLegacy(CreditCard creditCard, decimal amountToPay)
		{
			try
			{
				global::Bambora.NA.SDK.Gateway gateway = new global::Bambora.NA.SDK.Gateway();
				gateway.MerchantId = _settingsServer.Bambora.MerchantId;
				gateway.PaymentsApiKey = _settingsServer.Bambora.PaymentsApiKey;
				gateway.ApiVersion = "1";

				var address = new global::Bambora.NA.SDK.Domain.Address()
				{
					// Values are cut to these lengths: 64 for the email and address line, 32 for
					// the city, 16 for the postal code, 2 for the province and country codes.
					EmailAddress = Pos.Shared.Util.StringTrimMaxLength(_order.Customer.Email, 64),
					PhoneNumber = Pos.Shared.Util.NumberOnly(_order.Customer.Phone)
				};
				// we use the client name, the billing could be different but it will save work
				address.Name = _order.Customer.Name;
				address.PostalCode = Pos.Shared.Util.StringTrimMaxLength(_order.Customer.PostalCode, 16);
				if (Pos.Shared.Settings.Current.Bambora.ValidateAddress)
				{
					address.AddressLine1 = Pos.Shared.Util.StringTrimMaxLength(Pos.Shared.Util.StripAccent(_order.Customer.Address1), 64);
					address.City = Pos.Shared.Util.StringTrimMaxLength(Pos.Shared.Util.StripAccent(_order.Customer.City), 32);
					address.Province = Pos.Shared.Util.StringTrimMaxLength(_order.Customer.ProvinceCode, 2);
					address.Country = Pos.Shared.Util.StringTrimMaxLength(_order.Customer.CountryCode, 2);
				}

				decimal amount = _order.TotalToPaid;
				var result = gateway.Payments.MakePayment(new global::Bambora.NA.SDK.Requests.CardPaymentRequest
				{
					Amount = amount,
					OrderNumber = _order.IdStr,
					Card = new global::Bambora.NA.SDK.Domain.Card
					{
						Name = Pos.Shared.Util.StripAccent(creditCard.Name),
						Number = Pos.Shared.Util.NumberOnly(creditCard.Number),
						ExpiryMonth = creditCard.MonthNormalized,
						ExpiryYear = creditCard.YearNormalized,
						Cvd = creditCard.Cvd
					},
					CustomerIp = _ipAddress,
					Billing = address
				});


				// Every gateway response is logged, approved or not.
				LogFile.LogJson("bambora", result, true, true);


				if (!result.IsApproved)
				{
					throw new PaymentErrorException(result.Message);
				}

				// Payment success....
				var validation = new OnlineCardValidation { ApprovalCode = result.Approved };

				// is postal code match: 1 for zip codes, 4 for other countries if defined
				validation.IsPostalCodeValid = result.Card.PostalMatch == 1;

				// is CVD valid "1" for correct or "2" for incorrect
				if (result.Card.CvdResult == "1")
					validation.IsCVDValid = true;
				else if (result.Card.CvdResult == "2")
					validation.IsCVDValid = false;

				if (Pos.Shared.Settings.Current.Bambora.ValidateAddress)
				{
					validation.IsAddressValid = result.Card.AddressMatch == 1;
				}

				this._order.SetAsConfirmed(PaymentMethod.BamboraOnline, amount, result.AuthCode.StrToInt64(0),
					validation);

				//payment completed, continue
				return OnlineCart.GetConfirmationUrl();
			}
			catch (global::Bambora.NA.SDK.Exceptions.BaseApiException er)
			{
				var errorCode = er.Code;
				LogFile.LogJson("bambora", new
				{
					er.Response,
					er.Category,
					er.ResponseMessage,
					er.Code,
					er.Message
				}, true, true);
				// Codes that IsNormalResponse accepts surface as PaymentDeclined. Any other code
				// becomes a PaymentErrorException.
				if (((BamboraErrorCode)errorCode).IsNormalResponse())
				{
					throw new OblelorErrorException("PaymentDeclined", $"{er.ResponseMessage} [{er.Code}] {er.Message}");
				}
				throw new PaymentErrorException($"{er.ResponseMessage} [{er.Code}] {er.Message}");
			}
		}
	
		/// <summary>
		/// Always punches the order and customer keys. The IP is punched only when Complete has
		/// recorded one.
		/// </summary>
		public void ReportPaymentFailure()
		{
			// the IP is more important to track than the order no since the order no can changed
			if(this._ipAddress != null)
				PaymentRateLimiter.Punch(this._ipAddress, $"{this._order.IdStr} {this._order.TotalToPaid}");
			PaymentRateLimiter.Punch(this._order.IdStr);
			PaymentRateLimiter.Punch(CustomerIdentifier);
		}
	}
}
