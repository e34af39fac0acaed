using System;
using System.Web;
using Braintree;
using Newtonsoft.Json;
using Pos.Shared;

namespace WebSite {
  public static class BrainTreeWrapper {
    public static BraintreeGateway GetGateway() {
      // A new gateway is built on every call from the stored setting.
      return new BraintreeGateway(Settings.Current.PayPalApiPassword);
    }
    /// <summary>
    /// The order argument is not used; the token is generic.
    /// </summary>
    public static string GetClientToken(InternetOrder order) {
      BraintreeGateway gateway = GetGateway();
      return gateway.ClientToken.Generate();
    }
  }
  public class BrainTreeCallback : System.Web.IHttpHandler, System.Web.Routing.IRouteHandler, System.Web.SessionState.IRequiresSessionState, Oblelor.Api.IAjaxHandler {
    public const string Url = "Api/BrainTreeCallback";
    public string HandlerPath {
      get {
        return Url;
      }
    }
    public void ProcessRequest(HttpContext context) {
      // The query parameter named clienttoken carries the payment method nonce.
      var nonce = context.Request.QueryString["clienttoken"];
      var gateway = BrainTreeWrapper.GetGateway();
      context.Response.ContentType = "text/json";
      // The amount and address come from the session order, never from the request, so the client
      // cannot change the amount.
      var order = SessionVariable.CurrentOrder;
      var cust = order.Customer;
      // The currency code is used as the merchant account id, so there must be one merchant
      // account per currency.
      TransactionRequest request = new TransactionRequest {
        Amount = order.TotalToPaid,
        MerchantAccountId = order.Currency,
        PaymentMethodNonce = nonce,
        OrderId = order.Id.ToString(),
        ShippingAddress = new AddressRequest {
          FirstName = cust.FirstName,
          LastName = cust.LastName,
          StreetAddress = cust.Address1,
          ExtendedAddress = cust.Address2,
          Locality = cust.City,
          Region = cust.Province,
          PostalCode = cust.PostalCode,
          CountryCodeAlpha2 = cust.CountryCode
        },
        Options = new TransactionOptionsRequest {
          SubmitForSettlement = true
        }
      };
      Result<Braintree.Transaction> result = gateway.Transaction.Sale(request);
      if (result.IsSuccess()) {
        System.Console.WriteLine("Transaction ID: " + order.Id.ToString());
        // The order is marked confirmed only after the gateway reports success.
        SessionVariable.CurrentOrder.SetAsConfirmed(Pos.Shared.PaymentMethod.Braintree, order.TotalToPaid, 0);
        context.Response.Write(JsonConvert.SerializeObject(new Result {
          Success = true,
          UrlRedirect = OnlineCart.GetConfirmationUrl()
        }));
      } else {
        System.Console.WriteLine(result.Message);
        context.Response.Write(JsonConvert.SerializeObject(new Oblelor.Api.GenericError(result.Message)));
      }
    }
    /// <summary>
    /// One instance serves every request, so the handler must keep no state per request.
    /// </summary>
    public bool IsReusable {
      get {
        return true;
      }
    }
    public System.Web.IHttpHandler GetHttpHandler(System.Web.Routing.RequestContext requestContext) {
      return this;
    }
    public class Result {
      public bool Success { get; set; }
      public string UrlRedirect { get; set; }
    }
  }
}
