// Stand-in for the PayPal Pro (PayPal Payments Pro, direct card payment) gateway, with only the members
// that PaymentPageController calls. Nothing is sent anywhere: a billing service stand-in, so every payment
// is declined unless a test's own call sets PayPalPro.TestApprove.
using Oblelor.Modules;
using Pos.Shared;
using WebSite.Gateway;

namespace Oblelor.Gateway.PayPal
{
    /// <summary>
    /// The PayPal Pro settings, kept like the other module settings under one setting key. The payment
    /// method is offered only once IsEnable is saved as true.
    /// </summary>
    public class PayPalProSettings : SettingsWithUpdatesAndSave<PayPalProSettings>
    {
        public const string SettingKey = "_PayPalPro";

        public bool IsEnable { get; set; }

        public PayPalProSettings(ISettings settings) : base(settings, SettingKey)
        {
        }
    }

    public class PayPalPro
    {
        /// <summary>
        /// Set only by tests: payments are approved while it is true.
        /// </summary>
        public static bool TestApprove { get; set; }

        private readonly PayPalProSettings _settings;

        public PayPalPro(PayPalProSettings settings)
        {
            _settings = settings;
        }

        public SaleResponse ProcessPayment(decimal amount, CreditCard card, InternetOrder order)
        {
            if (TestApprove)
            {
                return new SaleResponse
                {
                    Approved = true,
                    TotalAmount = amount,
                    OnlineCardValidation = new OnlineCardValidation { IsApproved = true, Message = "Approved" }
                };
            }
            return new SaleResponse
            {
                Approved = false,
                OnlineCardValidation = new OnlineCardValidation { IsApproved = false, Message = "Declined: PayPal Pro is not available" }
            };
        }
    }
}
