// Stand-in for the Braintree .NET SDK (NuGet "Braintree", not served here), with only the members that
// src/WebSite/BrainTree.cs calls. Nothing is sent anywhere: a billing service stand-in, so every sale is
// declined unless a test's own call sets TransactionGateway.TestApprove.
using System;

namespace Braintree
{
    public class BraintreeGateway
    {
        public ClientTokenGateway ClientToken { get; }
        public TransactionGateway Transaction { get; }

        public BraintreeGateway(string accessToken)
        {
            ClientToken = new ClientTokenGateway();
            Transaction = new TransactionGateway();
        }
    }

    public class ClientTokenGateway
    {
        /// <summary>
        /// No Braintree server is reachable, so no client token can be issued.
        /// </summary>
        public string Generate()
        {
            throw new InvalidOperationException("Braintree is not available (stand-in): no client token.");
        }
    }

    public class TransactionGateway
    {
        /// <summary>
        /// Set only by tests: sales succeed while it is true.
        /// </summary>
        public static bool TestApprove { get; set; }

        public Result<Transaction> Sale(TransactionRequest request)
        {
            if (TestApprove)
                return new Result<Transaction>(new Transaction(), null);
            return new Result<Transaction>(null, "Processor Declined");
        }
    }

    public class Result<T> where T : class
    {
        public T Target { get; }
        public string Message { get; }

        public Result(T target, string message)
        {
            Target = target;
            Message = message;
        }

        public bool IsSuccess()
        {
            return Target != null;
        }
    }

    public class Transaction
    {
    }

    public class TransactionRequest
    {
        public decimal Amount { get; set; }
        public string MerchantAccountId { get; set; }
        public string PaymentMethodNonce { get; set; }
        public string OrderId { get; set; }
        public AddressRequest ShippingAddress { get; set; }
        public TransactionOptionsRequest Options { get; set; }
    }

    public class TransactionOptionsRequest
    {
        public bool SubmitForSettlement { get; set; }
    }

    public class AddressRequest
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string StreetAddress { get; set; }
        public string ExtendedAddress { get; set; }
        public string Locality { get; set; }
        public string Region { get; set; }
        public string PostalCode { get; set; }
        public string CountryCodeAlpha2 { get; set; }
    }
}
