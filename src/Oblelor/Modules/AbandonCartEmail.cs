using Oblelor.Management;
using Newtonsoft.Json;
using Pos.Shared;
using System;
using System.Linq;

namespace Oblelor.Modules
{
    /// <summary>
    /// Reminder sent once the scheduled abandon-cart item fires; the item's data carries the
    /// internet order id.
    /// </summary>
    public class AbandonCartEmail
    {
        public AbandonCartEmail(Scheduler scheduler)
        {
            scheduler.Register(SchedulerItemName, Callback);
        }

        private void Callback(ScheduleItem obj)
        {
            var idOrder = obj.Data.StrToInt();
            var order = InternetOrder.Select(idOrder);

            // Only open orders qualify; a missing order also stops here because the
            // null-conditional comparison is false.
            if (order?.Status != InternetOrderStatus.Open) return;
            if (!WebSite.Communication.Select(WebSite.CommunicationType.AbandonCart).Enable) return;

            // Not yet stale: with 24 hours configured, a cart modified at 10:00 is skipped until
            // 10:00 the next day, one second of slack allowed.
            if (order.DateModified.AddHours(Settings.Current.AbandonCartNbHours) > DateTime.Now.AddSeconds(1)) return;

            var lines = order.Lines.Where(l => l.Product != null).Select(l => l.IdProduct).ToHashSet();

            if (lines.Count == 0) return;

            // Re-send only when the cart holds a product not already notified, so repeated runs on
            // an unchanged cart send nothing.
            if (order.AbandonCartNotificationProducts == null || lines.Any(id => !order.AbandonCartNotificationProducts.Contains(id)))
            {
                if (order.AbandonCartNotificationProducts == null)
                    order.AbandonCartNotificationProducts = lines;
                else
                    order.AbandonCartNotificationProducts.UnionWith(lines);

                // Saved before sending, so a failing send does not lead to a second email for the
                // same products.
                order.Save("Sending email for abandon cart");

                var replaceInText = new System.Collections.Generic.Dictionary<string, string>
                {
                    { "idInternetOrder", order.Id.ToString() }
                };
                WebSite.Communication.Select(WebSite.CommunicationType.AbandonCart).Send(order.Customer, replaceInText, out _);
            }
        }

        public const string SchedulerItemName = "SendEmailCartAbandon";
    }
}
