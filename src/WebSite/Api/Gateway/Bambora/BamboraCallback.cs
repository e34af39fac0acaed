using System;
using Oblelor;
using Oblelor.Api;
using Pos.Shared;
using WebSite.Gateway.Bambora;
using Util = Pos.Shared.Util;

namespace WebSite.Api.Gateway.Bambora
{
    /// <summary>
    /// Handles the return from the card issuer's secure check, then either confirms the order or
    /// sends the customer back to the payment page with a message.
    /// </summary>
    public class BamboraCallback : ApiBaseJson, System.Web.SessionState.IRequiresSessionState
    {
        public const string CallbackUrl = "/gateway/bambora";

        private InternetOrder _order;

        public override string HandlerPath => CallbackUrl;

        public override object _ProcessRequest(System.Web.HttpContext context)
        {
            try
            {
                var post = new BamboraValidationData(context.Request.Form);
                Pos.LogFile.LogJson("BamboraCallback", post, true);
                // The order is found by the "tag" query value; it is kept in a field so the catch
                // block can put it back in the session.
                _order = WebSite.Gateway.DifferedPayment.LoadFromTag(context.Request.QueryString["tag"]);
                if (string.IsNullOrWhiteSpace(_order.PaymentContinueLink))
                    throw new OblelorException("Continue payment missing");

                if (post.IsCanceled)
                    throw new OblelorErrorException("ErrorTransactionCanceled", "The order was canceled by the user - La transaction a été annulé par l'utilisateur.");

                var bamboraClient = new Bambora3dSecure(Pos.Shared.Settings.Current.Bambora);
                var saleResponse = bamboraClient.ValidatePayment(_order.PaymentContinueLink, post.PaRes);
                // Redirect ends the request by throwing ThreadAbortException, so an approved
                // payment never reaches the rejection throw below.
                if (saleResponse.Approved)
                {
                    _order.SetAsConfirmed(PaymentMethod.Bambora, saleResponse.TotalAmount, 0, saleResponse.OnlineCardValidation);
                    context.Response.Redirect(OnlineCart.GetConfirmationUrl(_order.Customer?.Lang));
                }

                throw new OblelorErrorException("TransactionRejected", "The transaction has not been approved. La transaction n'a pas été approuvé");
            }
            catch (System.Threading.ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The message code gets the error code appended when there is one, e.g. "Bambora
                // #TransactionRejected".
                var msgCode = "Bambora";
                if (ex is OblelorErrorException cee)
                    msgCode += " #" + cee.ErrorMessageCode;

                UserMessage.AddMessage(MsgCategory.Error, ex.Message, msgCode);
                // Putting the order back in the session lets the payment page show the same order
                // again.
                if (_order != null)
                    SessionVariable.CurrentOrder = _order;
                context.Response.Redirect(OnlineCart.GetPaymentPage(null));
            }

            return null;
        }
    }
}
