// Stand-in for the Moneris eSELECTplus .NET API (no package served), with only the members that
// src/WebSite/Moneris.cs calls. Nothing is sent anywhere: a billing service stand-in, so every purchase
// gets a declined receipt (response code 481, 50 or more is a decline) unless a test's own call sets
// HttpsPostRequest.TestApprove.
using System.Collections.Generic;

namespace Moneris
{
    public class HttpsPostRequest
    {
        /// <summary>
        /// Set only by tests: purchases are approved while it is true.
        /// </summary>
        public static bool TestApprove { get; set; }

        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private Purchase _transaction;
        private Receipt _receipt;

        public void SetProcCountryCode(string countryCode) { _values["proc_country_code"] = countryCode; }
        public void SetTestMode(bool testMode) { _values["test_mode"] = testMode.ToString(); }
        public void SetStoreId(string storeId) { _values["store_id"] = storeId; }
        public void SetApiToken(string apiToken) { _values["api_token"] = apiToken; }
        public void SetTransaction(Purchase txn) { _transaction = txn; }
        public void SetStatusCheck(bool statusCheck) { _values["status_check"] = statusCheck.ToString(); }

        /// <summary>
        /// Only the order id is read; the store id, token, amount and card set before are ignored,
        /// unlike the Moneris API, which posts them to the Moneris gateway and builds the receipt
        /// from its answer.
        /// </summary>
        public void Send()
        {
            string orderId = _transaction?.Get("order_id");
            if (TestApprove)
                _receipt = new Receipt(orderId, "027", "APPROVED           *                    =", "123456", "660000000000000001", "1M", "M");
            else
                _receipt = new Receipt(orderId, "481", "DECLINED           *                    =", null, null, null, null);
        }

        /// <summary>
        /// Before Send, this gives null.
        /// </summary>
        public Receipt GetReceipt()
        {
            return _receipt;
        }
    }

    public class Purchase
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private CustInfo _custInfo;
        private AvsInfo _avsInfo;
        private CvdInfo _cvdInfo;

        internal string Get(string key)
        {
            _values.TryGetValue(key, out var value);
            return value;
        }

        public void SetOrderId(string orderId) { _values["order_id"] = orderId; }
        public void SetAmount(string amount) { _values["amount"] = amount; }
        public void SetPan(string pan) { _values["pan"] = pan; }
        public void SetExpDate(string expDate) { _values["expdate"] = expDate; }
        public void SetCryptType(string cryptType) { _values["crypt_type"] = cryptType; }
        public void SetCvdValue(string cvdValue) { _values["cvd_value"] = cvdValue; }
        public void SetAvsZipCode(string zipCode) { _values["avs_zipcode"] = zipCode; }
        public void SetCustInfo(CustInfo custInfo) { _custInfo = custInfo; }
        public void SetAvsInfo(AvsInfo avsInfo) { _avsInfo = avsInfo; }
        public void SetCvdInfo(CvdInfo cvdInfo) { _cvdInfo = cvdInfo; }
    }

    public class CustInfo
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private readonly List<string[]> _billing = new List<string[]>();
        private readonly List<string[]> _shipping = new List<string[]>();
        private readonly List<string[]> _items = new List<string[]>();

        public void SetEmail(string email) { _values["email"] = email; }
        public void SetInstructions(string instructions) { _values["instructions"] = instructions; }

        public void SetBilling(string firstName, string lastName, string companyName, string address, string city,
            string province, string postalCode, string country, string phoneNumber, string fax, string tax1,
            string tax2, string tax3, string shippingCost)
        {
            _billing.Add(new[] { firstName, lastName, companyName, address, city, province, postalCode, country, phoneNumber, fax, tax1, tax2, tax3, shippingCost });
        }

        public void SetShipping(string firstName, string lastName, string companyName, string address, string city,
            string province, string postalCode, string country, string phoneNumber, string fax, string tax1,
            string tax2, string tax3, string shippingCost)
        {
            _shipping.Add(new[] { firstName, lastName, companyName, address, city, province, postalCode, country, phoneNumber, fax, tax1, tax2, tax3, shippingCost });
        }

        public void SetItem(string name, string quantity, string productCode, string extendedAmount)
        {
            _items.Add(new[] { name, quantity, productCode, extendedAmount });
        }
    }

    public class AvsInfo
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public void SetAvsZipCode(string zipCode) { _values["avs_zipcode"] = zipCode; }
        public void SetAvsCustIp(string ip) { _values["avs_custip"] = ip; }
        public void SetAvsCustPhone(string phone) { _values["avs_custphone"] = phone; }
        public void SetAvsEmail(string email) { _values["avs_email"] = email; }
        public void SetAvsShipToCountry(string country) { _values["avs_shiptocountry"] = country; }
    }

    public class CvdInfo
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public void SetCvdValue(string cvdValue) { _values["cvd_value"] = cvdValue; }
        public void SetCvdIndicator(string indicator) { _values["cvd_indicator"] = indicator; }
    }

    public class Receipt
    {
        private readonly Dictionary<string, string> _result;

        internal Receipt(string receiptId, string responseCode, string message, string authCode, string referenceNum,
            string cvdResultCode, string avsResultCode)
        {
            _result = new Dictionary<string, string>
            {
                ["ReceiptId"] = receiptId,
                ["ResponseCode"] = responseCode,
                ["Message"] = message,
                ["AuthCode"] = authCode,
                ["ReferenceNum"] = referenceNum,
                ["CvdResultCode"] = cvdResultCode,
                ["AvsResultCode"] = avsResultCode,
            };
        }

        public string GetResponseCode() => _result["ResponseCode"];
        public string GetMessage() => _result["Message"];
        public string GetAuthCode() => _result["AuthCode"];
        public string GetReferenceNum() => _result["ReferenceNum"];
        public string GetCvdResultCode() => _result["CvdResultCode"];
        public string GetAvsResultCode() => _result["AvsResultCode"];

        /// <summary>
        /// Every field of the receipt, for logging.
        /// </summary>
        public object GetResult() => _result;
    }
}

// The namespace of the older eSELECTplus API, named in a using of src (AdminApiCustomerList.cs) whose
// types are not used.
namespace eSELECTplus_dotNet_API
{
}
