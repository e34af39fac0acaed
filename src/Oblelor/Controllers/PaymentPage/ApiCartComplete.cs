using Oblelor.Api;
using Oblelor.Controllers;
using CsvHelper.TypeConversion;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pos.Shared;
using WebSite;
using WebSite.Gateway;

namespace Oblelor.Controllers.PaymentPage {
    public class Authentication {
        public string FirstName;
        public string LastName;

        public void Validate() {
            if( string.IsNullOrWhiteSpace(FirstName)) {
                throw new OblelorValidationException("CustomerFirstNameRequired", "First name is required");
            }
        }
    }
    public class IdentificationAndPayment {
        public Authentication Authentication { get; set; }
        public PaymentMethodAndCard Payment { get; set; }
    }

    public class ApiCartComplete : ApiObjectWithSession<IdentificationAndPayment,PaymentPageView> {

        public ApiCartComplete() : base("api/cart/complete") {
        }

        /// <summary>
        /// Only checks that authentication is present with a first name, then returns an empty
        /// view. Payment data in the input is not used here.
        /// </summary>
        public override PaymentPageView Process(IdentificationAndPayment input) {
            var view = new PaymentPageView();

            if( input.Authentication == null) {
                throw new OblelorException("Authentication is required");
            }

            input.Authentication.Validate();

            return view;
        }
    }

    public class ApiCartPaymentGet : ApiBaseJson, System.Web.SessionState.IReadOnlySessionState {

        public override string HandlerPath => "api/payment/get";

        public ApiCartPaymentGet() : base(true) {
        }

        public override object _ProcessRequest(System.Web.HttpContext context) {
            // Reloads the current order from the session before building the view, while payment
            // completion below uses the session order as it stands.
            var paymentController = new PaymentPageController(SessionVariable.CurrentOrderReload, GlobalDb.DefaultNotNull, Pos.Shared.Settings.Current);

            return paymentController.GetView(true);
        }
    }

    public class ApiCartPaymentComplete : ApiObjectWithSession<PaymentMethodAndCard, PaymentPageView> {

        public ApiCartPaymentComplete() : base("api/payment/complete") {
        }

        public override PaymentPageView Process(PaymentMethodAndCard input) {
            var paymentController = new PaymentPageController(SessionVariable.CurrentOrder, GlobalDb.DefaultNotNull, Pos.Shared.Settings.Current);
            return paymentController.Complete(input, IpAddress);
        }
    }

    public class PaymentMethodAndCard {
        public CreditCard Card { get; set; }
        public string PaymentMethod { get; set; }
        public string ReCaptchaToken { get; set; }

        public PaymentMethodAndCard() {

        }
        /// <summary>
        /// Stores the method as its enum name so it can round-trip as a string through JSON.
        /// </summary>
        public PaymentMethodAndCard(Pos.Shared.PaymentMethod method, CreditCard card = null) {
            PaymentMethod = method.ToString();
            Card = card;
        }
    }

    public class ApiCartPaymentGiftCardAdd : ApiBaseJson, System.Web.SessionState.IReadOnlySessionState {
        const string QueryStringNumber = "number";

        public override string HandlerPath => "api/payment/add-gift-card";

        public ApiCartPaymentGiftCardAdd() : base(true) {
        }

        /// <summary>
        /// The card number comes from the "number" query string. A missing or blank value fails
        /// validation before the controller is called, and the caller's host address is passed
        /// along with it.
        /// </summary>
        public override object _ProcessRequest(System.Web.HttpContext context) {
            var paymentController = new PaymentPageController(SessionVariable.CurrentOrderReload, GlobalDb.DefaultNotNull, Pos.Shared.Settings.Current);

            var number = context.Request.QueryString[QueryStringNumber];
            if (string.IsNullOrWhiteSpace(number)) {
                throw new OblelorValidationException("NumberNotSpecified", $"The gift card number is not specified in the query string '{QueryStringNumber}'");
            }

            return paymentController.GiftCardAdd(number, context.Request.UserHostAddress);
        }
    }

    public class ApiCartPaymentGiftCardRemove : ApiBaseJson, System.Web.SessionState.IReadOnlySessionState {
        const string QueryStringNumber = "number";

        public override string HandlerPath => "api/payment/remove-gift-card";

        public ApiCartPaymentGiftCardRemove() : base(true) {
        }

        public override object _ProcessRequest(System.Web.HttpContext context) {
            var paymentController = new PaymentPageController(SessionVariable.CurrentOrderReload, GlobalDb.DefaultNotNull, Pos.Shared.Settings.Current);

            var number = context.Request.QueryString[QueryStringNumber];
            // Removal requires the same query-string number as adding, but passes no client
            // address.
            if (string.IsNullOrWhiteSpace(number)) {
                throw new OblelorValidationException("NumberNotSpecified", $"The gift card number is not specified in the query string '{QueryStringNumber}'");
            }

            return paymentController.GiftCardRemove(number);
        }
    }


}
