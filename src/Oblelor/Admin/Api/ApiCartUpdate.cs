using Newtonsoft.Json;
using Pos.Shared;
using System;
using System.Web;
using System.Linq;
using Oblelor.Api;
using System.Web.Routing;
using System.Web.SessionState;
using WebSite;

namespace Oblelor.Admin.Api
{
    /// <summary>
    /// AJAX endpoint that applies one `action` to the session order, saves it and answers with the
    /// cart summary HTML.
    /// </summary>
    public class ApiCartUpdate : IHttpHandler, IRequiresSessionState, IAjaxHandler, IRouteHandler
    {
        private CookieManagement _cookieManagement;
        public string HandlerPath { get { return "ajax/CartUpdate.ashx"; } }
        public void ProcessRequest(HttpContext context)
        {

            context.Response.ContentType = "text/html";
            context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            context.Response.Headers.Add("Cache-Control", "no-cache, no-store");
            context.Response.Cache.SetExpires(DateTime.UtcNow.AddYears(-1));

            _cookieManagement = new CookieManagement(context);
            InternetOrder order = WebSite.SessionVariable.CurrentOrderReload;
            // Only orders still in Initialized status can change; any other status gets a
            // plain-text message and nothing is saved.
            if (order.Status != InternetOrderStatus.Initialized)
            {
                context.Response.Write($"Cannot update order in status :{order.Status}");
                return;
            }
            string action = context.Request["action"];
            string value = context.Request["value"];
            string code = context.Request["code"];

            switch (action)
            {
                case "points":
                    // Stamps are clamped between 0 and the customer's points, then capped by
                    // PointExchangeLimit when it is positive. With value 250, points 180 and limit
                    // 100, 100 stamps are used.
                    int numberOfStamps = Math.Max(0, Math.Min(value.ToInt(), order.Customer.Points));
                    int limit = Settings.Current.PointExchangeLimit;
                    if (limit > 0)
                        numberOfStamps = Math.Min(limit, numberOfStamps);
                    // The decimal cast keeps fractions: 30 stamps with StampExchangeNb 50 and
                    // StampExchangeValue 5 give 3, not 0.
                    order.AmountPayWithPointsOriginal = order.AmountPayWithPoints = ((decimal)numberOfStamps / Settings.Current.StampExchangeNb) * Settings.Current.StampExchangeValue;
                    break;
                case "setAddress":
                    // A blank value leaves the billing address unchanged.
                    if (string.IsNullOrWhiteSpace(value))
                        break;
                    // `value` is JSON with country, countryCode, region and regionName fields,
                    // copied onto the billing address.
                    AddressAutoDetect a = Newtonsoft.Json.JsonConvert.DeserializeObject<AddressAutoDetect>(value);
                    Address address = order.GetBillingAddress();
                    address.Country = a.country;
                    address.CountryCode = a.countryCode;
                    address.RegionCode = a.region;
                    address.Region = a.regionName;
                    break;
                case "carrier":
                    order.Carrier = value;
                    break;
                case "carrierClientId":
                    order.CarrierClientId = value;
                    break;
                case "shipDifferentAddress":
                    order.HasShippingAddress = value.ToBool(false);
                    break;
                case "country":
                    {
                        Address ba = order.GetBillingAddress();
                        ba.Country = value;
                        ba.CountryCode = code;
                        // The billing address is also stored on the customer when the order has
                        // one.
                        order.Customer?.SetBillingAddress(ba);
                    }
                    break;
                case "province":
                    {
                        Address ba = order.GetBillingAddress();
                        ba.Region = value;
                        ba.RegionCode = code;
                        order.Customer?.SetBillingAddress(ba);
                    }
                    break;
                case "shipCountry":
                    // Shipping address changes stay on the order and are not copied to the
                    // customer.
                    Address sa =order.GetShippingAddress(); 
                    sa.Country = value;
                    sa.CountryCode = code;
                    break;
                case "shipProvince":
                    Address spa = order.GetShippingAddress();
                    spa.Region = value;
                    spa.RegionCode = code;
                    break;
                case "shipping":
                    // Codes: 1 pickup, 2 drop, 3 local delivery, 4 or anything unknown to address,
                    // 5 drip dispatch. Stores for 3 and 5 come from the "store" query parameter,
                    // not from `value`.
                    switch (value)
                    {
                        case "1":
                            order.Delivery = DeliveryOption.ToPickUp;
                            // When store picking is disabled, any store chosen earlier is cleared.
                            if (!Settings.Current.PickStoreEnable )
                                order.SetStore(0, _cookieManagement);
                            break;
                        case "2":
                            order.Delivery = DeliveryOption.ToDrop;
                            if (!Settings.Current.PickStoreEnable)
                                order.SetStore(0, _cookieManagement);
                            break;
                        case "3":
                            order.Delivery = DeliveryOption.ToLocalDelivery;
                            int localStore = context.Request.QueryString["store"].ToInt(0);
                            if (localStore != 0)
                                order.SetStore(localStore, _cookieManagement);
                            break;
                        case "4":
                            order.Delivery = DeliveryOption.ToAddress;
                            break;
                        case "5":
                            string deliveryLocation = context.Request.QueryString["store"];
                            // A location in the query string wins. Otherwise an existing location
                            // is kept, and failing that the first configured one is used, or null
                            // if none is configured.
                            if (!string.IsNullOrWhiteSpace(deliveryLocation))
                                order.DropLocation = deliveryLocation;
                            else if (string.IsNullOrWhiteSpace(order.DropLocation))
                                order.DropLocation = Settings.Current.DropLocations?.FirstOrDefault();

                            order.Delivery = DeliveryOption.ToDripDispatch;

                            Store s = GlobalDb.DefaultNotNull.Stores.Get(order.IdStore);
                            if (order.IdStore != 0 && !s.ShipLocal)
                                order.SetStore(0, _cookieManagement);

                            break;
                        default:
                            order.Delivery = DeliveryOption.ToAddress;
                            break;
                    }
                    break;
            case "shippingStore":
              order.Delivery = DeliveryOption.ToPickUp;
              // A non-numeric value gives store 0.
              int store = Util.StrToInt(value, 0);
              order.SetStore(store, _cookieManagement);
              break;
            case "promo":
                    // A null result means the code was not added; a generic not-found text is used
                    // when no message comes back.
                    if (order.PromoCodeAdd(value, out string message) == null)
                    {
                        if (message == null)
                            message = string.Format(Translation.GetText("SummaryPromotionalCodeNotFound"), code);

                        order.PromoCodeMessage = new UserMessage(MsgCategory.Warning, message);
                    }
                    break;
                case "promoDelete":
                    order.PromoCodeRemove(value);
                    break;
                case "note":
                    order.Notes = code;
                    break;
                default:
                    // Any other action is a line update keyed by the "tag" query parameter. qty 0
                    // removes the line, a positive qty sets it and drops products that can't be
                    // ordered, and a negative qty is ignored.
                    Guid tag = context.Request.QueryString["tag"].ToGuid();
                    OrderLine line = order.Lines.FirstOrDefault(l => l.Tag == tag);
                    if (line != null )
                    {

                        int qty = context.Request.QueryString["qty"].ToInt(0);
                        if (qty >= 0)
                        {
                            if (qty == 0)
                            {
                                order.Lines.Remove(line);
                            }
                            else
                            {
                                line.Quantity = qty;
                                order.RemoveProductCantBeOrdered();
                            }
                        }
                    }
                    break;
            }
            // Every action that reaches here saves the order, unknown or no-op ones included, and
            // puts it back into the session.
            order.Save("Ajax cart update " + action, true, true, null, null);
            SessionVariable.CurrentOrder = order;

            context.Response.Write(order.CartSummaryHtml);
        }
        public class AddressAutoDetect
        {
            public string country;
            public string countryCode;
            public string region;
            public string regionName;
        }
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

        public IHttpHandler GetHttpHandler(RequestContext requestContext)
        {
            return this;
        }
    }
}
