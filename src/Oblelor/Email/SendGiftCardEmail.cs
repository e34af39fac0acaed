using Pos.Shared;
using System.Collections.Generic;

namespace Oblelor.Email
{
    public class SendGiftCardEmail
    {
        /// <summary>
        /// Same can be done on mobile / staff client
        /// </summary>
        public void Send(GiftCardInfo giftCardInfo, Customer customer)
        {
            var comm = WebSite.Communication.Select(WebSite.CommunicationType.GiftCard);
            if (!comm.Enable) return;

            var replaces = new Dictionary<string, string>();
            replaces.Add("barcode", giftCardInfo.Number);
            replaces.Add("amount", Util.DecimalToString(giftCardInfo.Amount, false));
            // Optional fields are added only when present, so their placeholders are left out
            // rather than filled with empty text.
            if (giftCardInfo.From != null) replaces.Add("from", giftCardInfo.From);
            if (giftCardInfo.To != null) replaces.Add("to", giftCardInfo.To);
            if (giftCardInfo.Message != null) replaces.Add("message", giftCardInfo.Message);
            var date = Util.ToString(giftCardInfo.DatePurchase);
            if (date != null) replaces.Add("date", date);
            
            // Asks the communication to attach a PDF.
            replaces.Add("pdf", "true");
            comm.SendAsyc(customer, replaces);
        }
    }
}
