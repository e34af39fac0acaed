using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Web.SessionState;
using Oblelor.Api;
using Oblelor.Database;
using Pos.Shared;
using WebSite;
using WebSite.Models;

namespace Oblelor.Admin.Api
{
    /// <summary>
    /// Adds a product to the session's current order and returns a CartInformation; some failures
    /// throw, others come back in its Error field.
    /// </summary>
    public class AddToCartHandler : ApiBaseJson, IRequiresSessionState
    {
        public override string HandlerPath => "api/add-to-cart";

        public override object _ProcessRequest(HttpContext context)
        {
            Product product = null;

            context.Response.ContentType = "text/json";
            context.Response.Cache.SetCacheability(HttpCacheability.NoCache);

            var idProduct = Util.StrToInt(context.Request.QueryString["idProduct"]);
            if (idProduct == 0)
            {
                throw new OblelorException("idProduct not specified");
            }

            product = Product.Cache(idProduct);
            if (product == null)
            {
                throw new OblelorException("Product not found");
            }

            var order = SessionVariable.CurrentOrderReload;

            // Visibility is checked before the order status, so a product hidden from the
            // customer's groups or store gets a soft error even when the order is already sent.
            if (product.CanViewByGroupEffective(order.GetIdGroups()) == false ||
                product.CanViewByStoreEffective(order.IdStore) == false)
            {
                return new CartInformation(product, null, false)
                { Error = Pos.Shared.Translation.GetText("CartProductAccessLimited") };
            }

            if (order.Status != InternetOrderStatus.CurrentCart)
            {
                throw new OblelorException("Command déjà envoyé");
            }

            var qty = Util.StrToInt(context.Request.QueryString["qty"]);
            // A missing, unparsable, zero or negative qty adds one unit.
            if (qty <= 0) qty = 1;
            var line = order.AddItem(product, qty);
            line.Specifications = Util.DeSerializedJson<Dictionary<int, string>>(context.Request.QueryString["specification"]);
            // Runs after the line is added, so the new line itself can be reduced; its Quantity is
            // checked again below.
            order.RemoveProductCantBeOrdered();

            if (product.IsGiftCard)
            {
                // Decimal rounding to two places is banker's rounding, so "12.345" becomes 12.34;
                // zero, negative or unparsable amounts fall back to 50.
                var price = System.Math.Round(Util.StrToDecimal(context.Request.QueryString["amount"], false), 2);
                if (price <= 0)
                    price = 50m;
                line.UnitPriceOverrided = price;
            }

            var idCustomerWishlist = Util.StrToInt(context.Request.QueryString["idCustomerWishList"]);
            if (idCustomerWishlist != 0)
                line.IdCustomerWishlist = idCustomerWishlist;

            var info = new CartInformation(product, null, false);

            // Saved before the abandon-cart item and the cookie, which both use order.Id.
            order.Save("Add to card " + product, true, true, null, null);

            if (!string.IsNullOrWhiteSpace(order.Customer?.Email))
            {
                // Queues the abandoned-cart email AbandonCartNbHours from now, only when the
                // customer has an email.
                Db.Scheduler.AddWorkItem(new ScheduleItem(System.DateTime.Now.AddHours(Pos.Shared.Settings.Current.AbandonCartNbHours),
                    "SendEmailCartAbandon", order.Id.ToString()));
            }

            if (order.Status == InternetOrderStatus.CurrentCart)
            {
                // The "ido" cookie keeps the cart's order id for one year.
                var cookie = new HttpCookie("ido", order.Id.ToString());
                cookie.Expires = System.DateTime.Now.AddYears(1);
                context.Response.Cookies.Add(cookie);
            }

            if (line.Quantity == 0)
            {
                info.Error = Pos.Shared.Translation.GetText("CartNotInStockCannotBeAdded");
            }

            // User messages replace any out-of-stock error set above, and are cleared so they are
            // not shown twice.
            if (UserMessage.HasMessage)
            {
                var sb = new StringBuilder();
                foreach (var userMessage in UserMessage.GetMessages())
                {
                    sb.Append(userMessage.Title + "\n" + userMessage.Text);
                }

                UserMessage.ClearMessage();
                info.Error = sb.ToString();
            }

            if (order.IdReferrer != 0)
            {
                ReferrerAction.Log(context.Request, order.IdReferrer, ReferrerActionType.AddToCart, product.Id);
            }

            return (info);
        }

        public AddToCartHandler() : base(true)
        {
        }
    }
}
