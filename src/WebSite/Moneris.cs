using Moneris;
using Pos;
using Pos.Shared;
using System;
using WebSite.Gateway;
namespace WebSite
{
    /// <summary>
    /// Charges a card through the Moneris gateway and maps the receipt into an OnlineCardValidation
    /// with approval, CVD and postal-code results.
    /// </summary>
    public class Moneris
    {
        public OnlineCardValidation ProcessPayment(decimal amount, CreditCard creditCard, InternetOrder order, string ipAddress)
        {
            Purchase txn = new Purchase();
            // A new GUID prefixes the order id so every attempt sends a distinct order id, even
            // when the same order is retried.
            txn.SetOrderId(string.Format("{0:N}-{1}", Guid.NewGuid(), order.Id));
            // Amount is sent with two decimals, e.g. 12.5 becomes "12.50".
            txn.SetAmount(Util.AmountToString(amount));
            txn.SetPan(creditCard.NumberNoSpaces);
            // Expiry is year followed by month, e.g. year "27" and month "04" give "2704".
            txn.SetExpDate(creditCard.YearNormalized + creditCard.MonthNormalized);
            txn.SetCryptType("7");
            txn.SetCvdValue(creditCard.CvdNormalized);
            CustInfo info = new CustInfo();
            Customer cust = order.Customer;
            info.SetEmail(cust.Email);
            info.SetInstructions(Util.StringTrimMaxLength(order.Notes, 100));
            Address address = order.GetBillingAddress();
            // Names and address fields are accent-stripped and cut to 30, 50 or 70 characters
            // before being sent.
            info.SetBilling(Util.StripAccent(cust.FirstName, 30), Util.StripAccent(cust.LastName, 30), Util.StripAccent(cust.Company, 50), Util.StripAccent(address.Street1, 70), Util.StripAccent(address.Locality, 30), address.RegionCode, Util.NormalizedPostalCode(address.PostalCode), address.CountryCode, cust.Phone, string.Empty, order.Tax1.ToString("c"), order.Tax2.ToString("c"), "0", order.ShippingCost.ToString("c"));
            address = order.GetEffectiveShippingAddress();
            // The shipping postal code is reused for the shipping block and both AVS zip fields
            // below.
            string zipCode = Util.NormalizedPostalCode(address.PostalCode);
            info.SetShipping(Util.StripAccent(cust.FirstName, 30), Util.StripAccent(cust.LastName, 30), Util.StripAccent(cust.Company, 50), Util.StripAccent(address.Street1, 70), Util.StripAccent(address.Locality, 30), address.RegionCode, zipCode, address.CountryCode, cust.Phone, string.Empty, order.Tax1.ToString("c"), order.Tax2.ToString("c"), "0", order.ShippingCost.ToString("c"));
            //Avs
            txn.SetAvsZipCode(zipCode);
            AvsInfo avsInfo = new AvsInfo();
            avsInfo.SetAvsZipCode(zipCode);
            avsInfo.SetAvsCustIp(ipAddress);
            avsInfo.SetAvsCustPhone(cust.GetPhoneOrCell());
            avsInfo.SetAvsEmail(cust.Email);
            avsInfo.SetAvsShipToCountry(address.CountryCode);
            txn.SetAvsInfo(avsInfo);
            //CVN
            CvdInfo cvdInfo = new CvdInfo();
            cvdInfo.SetCvdValue(creditCard.CvdNormalized);
            cvdInfo.SetCvdIndicator("1");
            txn.SetCvdInfo(cvdInfo);
            foreach (OrderLine line in order.Lines)
            {
                // Unit price is derived from the line subtotal, e.g. 30.00 over 3 gives 10.00;
                // SafeDivision is used so a zero quantity does not divide by zero.
                info.SetItem(Util.StripAccent(line.Title, 45), line.Quantity.ToString(), line.Product.BarCodeOrId, Util.SafeDivision(line.SubTotal, line.Quantity).ToString("c"));
            }
            txn.SetCustInfo(info);
            HttpsPostRequest mpgReq = new HttpsPostRequest();
            mpgReq.SetProcCountryCode("CA");
            mpgReq.SetTestMode(Settings.Current.MonerisDemoMode);
            if (Settings.Current.MonerisDemoMode)
            {
                mpgReq.SetStoreId("YOUR_TEST_STORE_ID");
                mpgReq.SetApiToken("YOUR_TEST_API_TOKEN");
            }
            else
            {
                mpgReq.SetStoreId(Settings.Current.MonerisClientId);
                mpgReq.SetApiToken(Settings.Current.MonerisApiKey);
            }
            mpgReq.SetTransaction(txn);
            mpgReq.SetStatusCheck(false);
            // Send is followed by GetReceipt; the receipt is logged before any field is read.
            mpgReq.Send();
            Receipt receipt = mpgReq.GetReceipt();
            LogFile.LogJson("moneris", receipt.GetResult());
            string transId = receipt.GetReferenceNum();
            OnlineCardValidation info2 = new OnlineCardValidation();
            info2.ResponseCode = Util.StrToInt(receipt.GetResponseCode());
            info2.Message = receipt.GetMessage();
            if (info2.Message != null)
            {
                // Trailing spaces, asterisks and equal signs are trimmed from the gateway message.
                info2.Message = info2.Message.TrimEnd(" *=".ToCharArray());
            }

            string cvdRes = receipt.GetCvdResultCode();
            if (cvdRes != null && cvdRes.Length == 2)
            {
                // A two-character CVD result keeps only its second character, so "1M" is read as
                // "M".
                cvdRes = cvdRes.Substring(1);
            }
            // Any CVD result other than M, Y or N leaves IsCVDValid at its default.
            if (cvdRes == "M" || cvdRes == "Y")
            {
                info2.IsCVDValid = true;
            }
            else if (cvdRes == "N")
            {
                info2.IsCVDValid = false;
            }

            string avs = receipt.GetAvsResultCode();
            // W matches this first branch, so it always counts as a valid postal code; unlisted
            // AVS codes leave IsPostalCodeValid unchanged.
            if (avs == "M" || avs == "W")
            {
                info2.IsPostalCodeValid = true;
            }
            else if (avs == "N" || avs == "D" || avs == "X" || avs == "W")
            {
                info2.IsPostalCodeValid = false;
            }

            // Response codes 0 to 49 count as approved; a code of 50 or more, or a negative one,
            // is a decline.
            info2.IsApproved = (info2.ResponseCode >= 0 && info2.ResponseCode < 50);
            if (info2.IsApproved)
            {
                // Reference number and auth code are only filled in on approval.
                info2.ApprovalCode = transId;
                info2.AuthCode = Util.StrToInt(receipt.GetAuthCode());
            }
            return info2;
        }
    }
}
