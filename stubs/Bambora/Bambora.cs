// Stand-in for the Bambora North America SDK (NuGet "Bambora.NA.SDK", not served here), with only the members
// that src calls (PaymentPageController.ProcessBamboraLegacy). Nothing is sent anywhere: a billing service
// stand-in, so every payment is declined (a BaseApiException with code 558, "External, Decline") unless a
// test's own call sets PaymentsAPI.TestApprove.
using System;

namespace Bambora.NA.SDK
{
    using Bambora.NA.SDK.Data;
    using Bambora.NA.SDK.Exceptions;
    using Bambora.NA.SDK.Requests;

    public class Gateway
    {
        public int MerchantId { get; set; }
        public string PaymentsApiKey { get; set; }
        public string ApiVersion { get; set; }
        public PaymentsAPI Payments { get; }

        public Gateway()
        {
            Payments = new PaymentsAPI();
        }
    }

    public class PaymentsAPI
    {
        /// <summary>
        /// Set only by tests: payments are approved while it is true.
        /// </summary>
        public static bool TestApprove { get; set; }

        /// <summary>
        /// paymentRequest is ignored, and the answer depends only on TestApprove, unlike the SDK,
        /// which sends the card and amount to Bambora with the gateway's merchant id and key.
        /// </summary>
        public PaymentResponse MakePayment(CardPaymentRequest paymentRequest)
        {
            if (!TestApprove)
                throw new BaseApiException("Declined", 558, 1, "DECLINE",
                    "{\"code\":558,\"category\":1,\"message\":\"DECLINE\"}");
            return new PaymentResponse
            {
                Approved = "1",
                AuthCode = "TEST",
                Message = "Approved",
                Card = new CardResponse { AddressMatch = 1, PostalMatch = 1, CvdResult = "1" }
            };
        }
    }
}

namespace Bambora.NA.SDK.Data
{
    public class PaymentResponse
    {
        public string Approved { get; internal set; }
        public string AuthCode { get; internal set; }
        public string Message { get; internal set; }
        public CardResponse Card { get; internal set; }
        public bool IsApproved => Approved == "1";
    }

    public class CardResponse
    {
        public int AddressMatch { get; internal set; }
        public int PostalMatch { get; internal set; }
        public string CvdResult { get; internal set; }
    }
}

namespace Bambora.NA.SDK.Domain
{
    public class Address
    {
        public string Name { get; set; }
        public string AddressLine1 { get; set; }
        public string City { get; set; }
        public string Province { get; set; }
        public string Country { get; set; }
        public string PostalCode { get; set; }
        public string PhoneNumber { get; set; }
        public string EmailAddress { get; set; }
    }

    public class Card
    {
        public string Name { get; set; }
        public string Number { get; set; }
        public string ExpiryMonth { get; set; }
        public string ExpiryYear { get; set; }
        public string Cvd { get; set; }
    }
}

namespace Bambora.NA.SDK.Requests
{
    using Bambora.NA.SDK.Domain;

    public class CardPaymentRequest
    {
        public decimal Amount { get; set; }
        public string OrderNumber { get; set; }
        public Card Card { get; set; }
        public string CustomerIp { get; set; }
        public Address Billing { get; set; }
    }
}

namespace Bambora.NA.SDK.Exceptions
{
    public class BaseApiException : Exception
    {
        public int Code { get; }
        public int Category { get; }
        public string ResponseMessage { get; }
        public string Response { get; }

        public BaseApiException(string message, int code, int category, string responseMessage, string response)
            : base(message)
        {
            Code = code;
            Category = category;
            ResponseMessage = responseMessage;
            Response = response;
        }
    }
}
