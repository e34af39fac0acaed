/*
 * Read-only server settings: on/off switches for payment methods, PayPal values, Bambora settings,
 * a Facebook pixel value and a payment email, plus a private keyed store that is read with an
 * optional default and written as strings.
 */
namespace Oblelor
{
    public interface ISettingsServer
    {
        bool SquareEnable { get; }
        bool AcceptPaymentNet30Days { get; }
        bool MonerisEnable { get; }
        bool AcceptPaymentAmex { get; }
        bool SezzelEnable { get; }
        bool AcceptPaymentInteractEmail { get; }

        string PayPal { get; }

        string PayPalApiPassword { get; }

        WebSite.Gateway.Bambora.BamboraSettings Bambora { get; }

        bool DoNoRequestPayement { get; }

        string FacebookPixel { get; }
        string PaymentInteractEmail { get; }
        string GetPrivate(string settingKey, string defaultValue = null);
        void SetPrivate(string settingKey, string serializeObject);
    }
}
