using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Oblelor;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pos;
using Pos.Shared;

namespace WebSite.Gateway.Bambora {
    /// <summary>
    /// Card payments against the gateway. The card is first exchanged for a token, then charged
    /// with 3-D Secure requested. A challenge is answered with a local redirect page.
    /// </summary>
    public class Bambora3dSecure {
        public const string UriPaymentUrl = "https://api.na.bambora.com/v1/payments";
        public const string UriGetCardToken = "https://api.na.bambora.com/scripts/tokenization/tokens";

        private BamboraSettings BamboraSettings { get; }

        public Oblelor.IHttpPost HttpPost = new Oblelor.WebPostHelper("https://api.na.bambora.com");

        /// <summary>
        /// Settings are validated once here, so a disabled or misconfigured gateway fails before
        /// any call.
        /// </summary>
        public Bambora3dSecure(BamboraSettings bamboraSettings) {
            bamboraSettings.Validate();
            BamboraSettings = bamboraSettings;
        }

        /// <summary>
        /// Passcode auth is base64 of "MerchantId:PaymentsApiKey". For merchant 123456 the encoded
        /// text starts with "123456:".
        /// </summary>
        private NameValueCollection GetHeaders() {
            var headers = new NameValueCollection();
            var combined = string.Format("{0}:{1}", BamboraSettings.MerchantId, BamboraSettings.PaymentsApiKey);
            var converted = Convert.ToBase64String(Encoding.UTF8.GetBytes(combined));
            headers.Add("Authorization", "Passcode " + converted);
            return headers;
        }

        // cardNumber must have no spaces 4454654321654321
        // expiryDate must be MMyy
        // cvd the 3 number at the end of the credit card
        // amountInCad the price in cad. Ex: $1.99 would use 1.99
        // return the redirect link
        public GatewayResponse Payment(InternetOrder order, CreditCard card, decimal amountToPay, string ipAddress = null) {
            // Zero or negative amounts are rejected before any token request reaches the gateway.
            if (amountToPay <= 0) {
                throw new OblelorException(string.Format("Amount ot pay for order {0} is not valid ({1:C})", order.IdStr, amountToPay));
            }
            card.Validate();

            // The tag ties the order to the later 3-D Secure callback. It goes into term_url and
            // the redirect URL.
            var tag = DifferedPayment.GenerateTag(order);
            var token = GetCardToken(card);

            var paymentRequest = new BamboraPayment(order.IdStr, amountToPay);
            // payment_method "token" in BamboraPayment pairs with this single-use code from
            // GetCardToken.
            paymentRequest.token = new BamboraToken() {
                complete = true,
                code = token,
                name = card.Name,
                _3d_secure = new Bambora3DSecure()
            };
            paymentRequest.term_url = BamboraSettings.UrlRedirectAfterPayment + "?tag=" + tag;
            paymentRequest.customer_ip = ipAddress;

            // Customer fields are trimmed or reduced to fit the gateway: email max 64 chars, name
            // without accents, phone digits only.
            paymentRequest.billing = new RequestBillingAddress(order.GetBillingAddress()) {
                email_address = Util.StringTrimMaxLength(order.Customer.Email, 64),
                name = Util.StripAccent(order.Customer.Name),
                phone_number = Util.NumberOnly(order.Customer.Phone),
            };

            JToken json = null;
            var response = new GatewayResponse();
            try {
                LogJson(paymentRequest.CloneJson());
                var payment = HttpPost.Post<PaymentResponse>(UriPaymentUrl, paymentRequest, GetHeaders());
                LogJson(payment);

                // A direct approval or decline comes back here. A 3-D Secure challenge arrives
                // through the WebException branch.
                response.Validation = payment.ToSaleResponse().OnlineCardValidation;

                return response;
            } catch(WebException ex) {
                try {
                    // The exception message is treated as the JSON response body. Non-JSON text is
                    // logged and rethrown.
                    json = JToken.Parse(ex.Message);
                } catch(JsonReaderException) {
                    ExceptionLog.Log("Failed to get redirection link.", ex);
                    throw BamboraException.Throw(ex);
                }
                Log(json);
                var paymentResponse = json.ToObject<PaymentResponse>();
                if(paymentResponse != null) {
                    // "contents" is present only when a 3-D Secure continue step is required.
                    if(paymentResponse.contents != null) {
                        var html = HttpUtility.UrlDecode(paymentResponse.contents);
                        var link = paymentResponse.links?.FirstOrDefault()?.href;
                        // The link is checked before the tag is updated, so the tag never records
                        // an order without its continue link.
                        if(link == null) {
                            throw new OblelorUnexpectedDataException("Missing the continue link. #" + tag);
                        }

                        order.PaymentContinueLink = link;
                        // UpdateTag receives the order after PaymentContinueLink is set.
                        DifferedPayment.UpdateTag(tag, order);

                        var filename = new Bambora3dSecureTemporaryRedirectPage().GetFilename(tag);
                        // The decoded challenge HTML is stored under the tag so the local 3dsecure
                        // URL can serve it.
                        System.IO.File.WriteAllText(filename, html);

                        response.RedirectUrl = "/api/bambora/3dsecure?tag=" + tag;
                        return response;
                    }
                }
                throw BamboraException.Throw(ex);
            } catch(Exception ex) {
                ExceptionLog.Log(string.Format("Failed to get redirection link. {0}", json), ex);
                throw BamboraException.Throw(ex);
            }
        }

        /// <summary>
        /// The token request carries no Authorization header. Any failure, including a null
        /// response or token, is logged and passed through BamboraException.Throw.
        /// </summary>
        private string GetCardToken(CreditCard card) {
            var url = UriGetCardToken;
            try {
                var request = new BamboraCard(card);
                // Logs the card with the masked number and cvd, never the values sent.
                LogJson(request.GetCopyWithNumberHidden());

                var response = HttpPost.Post<BamboraTokenResponse>(url, request);
                if(response == null) {
                    throw new OblelorUnexpectedDataException("Response from bambora didn't include the token");
                }
                return response.Token ?? throw new OblelorException("Token was returned empty");
            } catch(Exception ex) {
                ExceptionLog.Log("Failed to get the token", ex);
                throw BamboraException.Throw(ex);
            }
        }

        /// <summary>
        /// Completes a 3-D Secure payment by posting PaRes to the continue URL. Only WebException
        /// is converted to a Bambora error.
        /// </summary>
        public SaleResponse ValidatePayment(string url, string paRes) {
            if(string.IsNullOrWhiteSpace(paRes)) {
                throw new OblelorException("Property PaRes is null");
            }

            PaymentResponse response;
            try {
                response = HttpPost.Post<PaymentResponse>(url, new PaymentContinue(paRes), GetHeaders());
            } catch(WebException ex) {
                throw BamboraException.Throw(ex);
            }

            var result = response.ToSaleResponse();
            if(result.OnlineCardValidation != null) {
                result.OnlineCardValidation.Is3DSecure = true;
            }

            return result;
        }

        /// <summary>
        /// An empty or null token is replaced with {empty:true}, so each call still leaves a log
        /// entry.
        /// </summary>
        private static void Log(JToken json) {
            if(json == null || !json.HasValues) {
                json = JToken.Parse("{empty:true}");
            }
            LogFile.LogJson("Bambora", json);
        }

        private static void LogJson(object obj) {
            LogFile.LogJson("Bambora", obj);
        }


        // Temporary file storage
        public class Bambora3dSecureTemporaryRedirectPage : TemporaryStorage {
            /// <summary>
            /// Holds the decoded 3-D Secure HTML keyed by payment tag, between the payment call and
            /// the redirect.
            /// </summary>
            public Bambora3dSecureTemporaryRedirectPage() : base("Bambora", FileType.Html, 30) {
            }
        }

        // Types for the JSON message

        public class BamboraTokenResponse {
            [JsonProperty("token")]
            public string Token { get; set; }
        }

        /// <summary>
        /// DataMember Order fixes the serialized field order. The cdv field is sent as "cvd".
        /// </summary>
        [DataContract]
        class BamboraCard {
            [DataMember(Order = 1)]
            public string number;
            [DataMember(Order = 2)]
            public string expiry_month;
            [DataMember(Order = 3)]
            public string expiry_year;
            [DataMember(Order = 4, Name = "cvd")]
            public string cdv;
            public BamboraCard(CreditCard card) {
                number = card.NumberNoSpaces;
                expiry_year = card.YearNormalized;
                expiry_month = card.MonthNormalized;
                cdv = card.Cvd;
            }

            public BamboraCard() {
                this.number = this.expiry_month = expiry_year = cdv = string.Empty;
            }

            /// <summary>
            /// The masked values go only into the object returned by CloneJson, for the log line
            /// before the token request.
            /// </summary>
            public BamboraCard GetCopyWithNumberHidden() {
                var copy = this.CloneJson();
                copy.cdv = "***";
                copy.number = CreditCard.PartiallyHideCreditCardNumber(number);
                return copy;
            }

        }

        class BamboraPayment {
            public BamboraPayment(string orderNumber, decimal amountToPay) {
                order_number = orderNumber;
                amount = amountToPay;
            }

            public string order_number;
            public string payment_method = "token";
            public decimal amount;
            public BamboraToken token;
            public string term_url;
            public string customer_ip;
            public RequestBillingAddress billing;
        }

        class BamboraToken {
            public bool complete;
            public string code;
            public string name;
            /// <summary>
            /// The JSON name starts with a digit, which a C# identifier cannot, hence the mapping.
            /// </summary>
            [JsonProperty("3d_secure")]
            public Bambora3DSecure _3d_secure;
        }

        class Bambora3DSecure {
            public bool enabled = true;
        }

        public class PaymentResponse {
            public string id;
            public int authorizing_merchant_id;
            public string approved;
            public string message_id;
            public string message;
            public string auth_code;
            public DateTime created;
            public string order_number;
            public string type;
            public string payment_method;
            public string risk_score;
            public decimal amount;
            public PaymentResponseCard card;
            public string merchant_data;

            // Only present when the continue link is required
            public string contents; // HTML content as URL encoded string. Need to do HttpUtility.UrlDecode(contents)
            public List<PaymentResponseLink> links; // List of links the customer can use. For 3ds just grab the first one

            /// <summary>
            /// Every call creates an OnlineCardValidation, even for an error response.
            /// </summary>
            public SaleResponse ToSaleResponse() {
                var result = new SaleResponse() {
                    Approved = approved.StrToBool(),
                    TotalAmount = amount,
                    OnlineCardValidation = new OnlineCardValidation() {
                        AuthCode = auth_code.StrToInt(),
                        ApprovalCode = id ?? "No approval id code found",
                        Message = message,
                        IsApproved = approved == "1" && type == "P",
                        RiskThreshold = (int)(risk_score.StrToDouble() * 100),
                    },
                };

                var c = card;
                if(c != null) {
                    result.OnlineCardValidation.IsAddressValid = c.address_match == 1;
                    // Only "1" and "2" set IsCVDValid. Any other result leaves it at its default.
                    if(c.cvd_result == "1") {
                        result.OnlineCardValidation.IsCVDValid = true;
                    } else if(c.cvd_result == "2") {
                        result.OnlineCardValidation.IsCVDValid = false;
                    }
                    result.OnlineCardValidation.LastDigit = c.last_four;
                }

                return result;
            }
        }

        public class PaymentResponseCard {
            public string card_type;
            public string last_four;
            public int address_match;
            public int postal_result;
            public string avs_result;
            public string cvd_result;
            public int eci;
            public PaymentResponseCardAvs avs;
        }

        public class PaymentResponseCardAvs {
            public string id;
            public string message;
            public bool processed;
        }

        public class PaymentResponseLink {
            public string rel;
            public string href;
            public string method;
        }

        class RequestBillingAddress {
            public RequestBillingAddress() { }
            /// <summary>
            /// Lengths match the gateway limits. Province and country are cut to 2-letter codes,
            /// postal code to 16.
            /// </summary>
            public RequestBillingAddress(Address address) {
                // max. 64 char
                this.address_line1 = Util.StringTrimMaxLength(address.Street1, 64);
                // max. 64 char
                this.address_line2 = Util.StringTrimMaxLength(address.Street2, 64);
                // max. 32 char
                this.city = Util.StringTrimMaxLength(address.Locality, 32);
                // ISO-3166-2 province code (2 letters)
                this.province = Util.StringTrimMaxLength(address.RegionCode, 2);
                this.country = Util.StringTrimMaxLength(address.CountryCode, 2);
                this.postal_code = Util.StringTrimMaxLength(address.PostalCode, 16);
            }

            public string name;
            public string address_line1;
            public string address_line2;
            public string city;
            public string province;
            public string country;
            public string postal_code;
            public string phone_number;
            public string email_address;
        }

        /// <summary>
        /// Serialized as {payment_method:"credit_card", card_response:{pa_res:...}} for the
        /// continue call.
        /// </summary>
        class PaymentContinue {
            public PaymentContinue(string paRes) {
                card_response = new CardResponse(paRes);
            }
            public class CardResponse {

                public CardResponse(string paRes) {
                    this.pa_res = paRes;
                }

                public string pa_res;
            }

            public string payment_method = "credit_card";
            public CardResponse card_response;
        }
    }

    public class BamboraException : Exception {
        public BamboraException(string error, Exception inner = null) : base(error, inner) {
        }

        public int Code;
        public int Category;

        /// <summary>
        /// Shows the message and gateway code. Message "Invalid" with Code 12 gives "Invalid #12".
        /// </summary>
        public override string ToString() {
            return string.Format("{0} #{1}", Message, Code);
        }

        /// <summary>
        /// Returns rather than throws, so callers write "throw BamboraException.Throw(ex)". An
        /// existing BamboraException passes through unchanged to avoid double wrapping.
        /// </summary>
        public static Exception Throw(Exception inner, string error = null) {
            if(inner is BamboraException ex) {
                return ex;
            }

            if(error == null) {
                error = inner.Message;
            }


            if(!string.IsNullOrWhiteSpace(error)) {
                try {
                    // Reads the gateway error JSON (code, category, message, reference). A missing
                    // message gets a placeholder.
                    var dataSerialization = JsonConvert.DeserializeObject<BamboraInternalErrorMessage>(error);
                    if(dataSerialization == null) {
                        dataSerialization = new BamboraInternalErrorMessage();
                    }
                    if(dataSerialization.message == null) {
                        dataSerialization.message = "<no error message>";
                    }
                    return new BamboraException(dataSerialization.message, inner) {
                        Code = dataSerialization.code,
                        Category = dataSerialization.category,
                    };
                } catch(JsonReaderException) {
                    // Do nothing this is not always a json 
                }
            }
            // Blank or non-JSON messages return the original exception as is.
            return inner;
        }

        class BamboraInternalErrorMessage {
            public int code;
            public int category;
            public string message;
            public string reference;
        }
    }

    public class BamboraValidationData {
        public string termUrl;

        /// <summary>
        /// This tells us how many times a transaction was posted to the site (i.e. posts 1,2,3). 
        /// This can be examined in the case where a transaction has timed out. The possibility exists 
        /// that you will be sent multiple notifications for post actions. In order to avoid showing 
        /// the customer multiple messages implement some checks and ignore further posts. 
        /// </summary>
        public string retryAttempt;

        /// <summary>
        /// This value is returned with the response of the authentication transaction and will be the one of 
        /// The possible outcomes below:
        // Y - Authentication successful
        // N - Transaction unsuccessful
        // R - Transaction rejected
        // D - Transaction was downgraded
        // U - Unable to complete the authentication 
        /// </summary>
        public string opResponse;

        /// <summary>
        /// This is the raw data received from the card-issuing-bank. There should always be a 
        /// value here. If registration is not set up for notifications, you can also retrieve this data 
        /// using the querystring method from the mpi_validate_purchase (authentication) process. See 
        /// "Retrieving Data from mpi_validate_purchase Process".
        /// </summary>
        public string PaRes;

        public string PAC;
        public string MD;
        public string merchant_name;
        public string trnDatetime;
        public string trnAmount;
        public string trnEncCardNumber;

        public string password;

        /// <summary>
        /// Missing form keys leave the field null, since the NameValueCollection indexer returns
        /// null for them.
        /// </summary>
        public BamboraValidationData(NameValueCollection form) {
            this.termUrl = form["termUrl"];
            this.retryAttempt = form["retryAttempt"];
            this.opResponse = form["opResponse"];
            this.PaRes = form["PaRes"];
            this.PAC = form["PAC"];
            this.MD = form["MD"];
            this.merchant_name = form["merchant_name"];
            this.trnDatetime = form["trnDatetime"];
            this.trnAmount = form["trnAmount"];
            this.trnEncCardNumber = form["trnEncCardNumber"];
            this.password = form["password"];
        }

        /// <summary>
        /// Cancellation is signalled by the literal PaRes value "CANCEL_PaRes", not by opResponse.
        /// </summary>
        public bool IsCanceled { get { return this.PaRes == "CANCEL_PaRes"; } }
    }

    [DataContract]
    public class BamboraSettings {
        /// <summary>
        /// EmitDefaultValue=false omits false, 0 and null on serialization. UrlRedirectAfterPayment
        /// has no DataMember, so it is not serialized under the data contract.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool Enable;
        [DataMember(EmitDefaultValue = false)]
        public int MerchantId;
        [DataMember(EmitDefaultValue = false)]
        public string PaymentsApiKey;
        [DataMember(EmitDefaultValue = false)]
        public bool ValidateAddress;
        [DataMember(EmitDefaultValue = false)]
        public bool Secure3D;

        public string UrlRedirectAfterPayment;

        public void Validate() {
            if(!Enable) {
                throw new OblelorValidationException(
                    "GatewayDisabled",
                    "Gateway payment Bambora is not enabled"
                );
            }

            // Any merchant id below 100000 is rejected, which includes 0 when the value is not
            // set.
            if(this.MerchantId < 100000) {
                throw new OblelorValidationException(
                    "GatewayConfiguration",
                    "The merchant id is not configured properly"
                );
            }

            // The key must be exactly 32 hexadecimal characters.
            if(this.PaymentsApiKey == null || this.PaymentsApiKey.Length != 32 || !Regex.IsMatch(this.PaymentsApiKey, "^[0-9a-fA-F]{32}$")) {
                throw new OblelorValidationException(
                    "GatewayConfiguration",
                    "The api key is missing or invalid. Expecting 32 characters"
                );
            }

            // The redirect URL is required only with 3-D Secure, since it becomes term_url.
            if(Secure3D) {
                if(this.UrlRedirectAfterPayment == null || !Util.IsValidUrl(this.UrlRedirectAfterPayment)) {
                    throw new OblelorException("The 3D secure is enable and the UrlRedirectAfterPayment is not setup");
                }
            }
        }
    }
}
