using Oblelor;
using Oblelor.Api;
using Newtonsoft.Json;
using Pos.Shared;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using WebSite.Gateway.Sezzle;

namespace WebSite.Gateway.Sezzle {
    /// <summary>
    /// Needs session state because it writes the confirmation and the current order into the
    /// session.
    /// </summary>
    public class Callback : ApiBaseJson, IRequiresSessionState {
        public const string Url = "gateway/sezzle/confirmation";
        public override string HandlerPath => Url;

        public Callback() : base(true) { }

        public override object _ProcessRequest(HttpContext context) {
            //In case of expired or cancelled sessions, the customer is taken to either the url provided by the merchant (session.cancel_url) or Sezzle hosted Cancelled Page.
            //In case of an approved or captured session, the customer is taken to either the url provided by the merchant (session.complete_url) or Sezzle hosted Success Page.
            var tag = context.Request.QueryString["tag"];
            // The tag comes from the complete_url built in SezzleSession.
            if (string.IsNullOrWhiteSpace(tag)) {
                return new GenericError("tag is missing");
            }
            Helper.Log("callback: " + tag);
            // Throws when the tag file is missing, so an unknown or expired tag never confirms an
            // order.
            var invoice = DifferedPayment.LoadFromTag(tag);
            var order = Pos.Shared.InternetOrder.Select(invoice.Id);
            // A repeated visit must not confirm twice. Finished orders only get a notice and the
            // confirmation page.
            if (order.Status == InternetOrderStatus.Approved || order.Status == InternetOrderStatus.Confirmed || order.Status == InternetOrderStatus.Payed) {
                Helper.Log($"callback, order already completed {invoice.Id}");
                UserMessage.AddMessage(MsgCategory.Info, "Transaction déjà approuvé. Transaction already approved"); 
                context.Session["LastOrderConfirmation"] = order.DownloadInvoice();
                context.Response.Redirect(OnlineCart.GetConfirmationUrl());
            } else {
                SessionVariable.CurrentOrder = invoice;
                // Confirms the stored order snapshot for its full amount with zero fee, since the
                // callback carries no payment details.
                invoice.SetAsConfirmed(PaymentMethod.Sezzle, invoice.TotalToPaid, 0/*No info from the callback*/);
                context.Response.Redirect(OnlineCart.GetConfirmationUrl());
            }
            return true;
        }

    }
}
