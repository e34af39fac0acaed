using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Pos;
using Pos.Shared;

namespace Oblelor.Modules.MailChimp {
    public class MailChimpApi : IMailChimpApi {
        MailChimpSetting Settings;
        public MailChimpApi(MailChimpSetting settings) {
            Settings = settings;
        }

        string UrlListMembers => "lists/" + Settings.MailChimpList + "/members";

        public IList<MailChimpList> GetLists() {
           return JsonConvert.DeserializeObject<MailChimpLists>(ExecuteGet("lists")).lists;
        }

        public IList<MailChimpMember> GetMembers() {
            CheckApiPresent();
            if (string.IsNullOrWhiteSpace(Settings.MailChimpList)) throw new OblelorException("The list is not specified");
            // count=100000 is used to fetch the whole list in one request rather than by pages.
            return JsonConvert.DeserializeObject<MailChimpMembers>(ExecuteGet($"{UrlListMembers}?count=100000&fields=members.email_address,members.merge_fields")).members;
        }

        //https://developer.mailchimp.com/documentation/mailchimp/guides/manage-subscribers-with-the-mailchimp-api/
        public List<string> GetEmailsToUnsubscribe() {
            var lst = new List<string>();
            lst.AddRange(GetEmailsByStatus("unsubscribed"));
            lst.AddRange(GetEmailsByStatus("cleaned"));
            return lst;
        }

        void CheckApiPresent() {
            if(!Settings.IsMailChimpEnabled) throw new OblelorException("Mailchimp is disabled missing api key");
        }

        //https://developer.mailchimp.com/documentation/mailchimp/guides/manage-subscribers-with-the-mailchimp-api/
        public void SyncToMailChimp(Customer customer) {
            Log($"SyncToMailChimp {customer.Email} {customer.Newsletter}");
            // status and status_if_new are set alike so the PUT both creates a new member and
            // updates an existing one to the same state.
            var mailChimpMember = new MailChimpMember {
                email_address = customer.Email,
                status_if_new = customer.Newsletter ? "subscribed" : "unsubscribed",
                status = customer.Newsletter ? "subscribed" : "unsubscribed",
                language = customer.IsEnglish ? "en" : "fr_CA",
            };
            // Merge fields are sent only when the customer has a name. A birthday alone is not
            // sent.
            if (!string.IsNullOrWhiteSpace(customer.Name)) {
                mailChimpMember.merge_fields = new MailChimpMemberMergedField();
                if(!string.IsNullOrWhiteSpace(customer.FirstName))
                    mailChimpMember.merge_fields.PRENOM = mailChimpMember.merge_fields.FNAME = customer.FirstName;
                if (!string.IsNullOrWhiteSpace(customer.LastName))
                    mailChimpMember.merge_fields.NOM = mailChimpMember.merge_fields.LNAME = customer.LastName;
                // Only month and day are sent, for example "03/07" for the 7th of March.
                if (customer.BirthDay != DateTime.MinValue)
                    mailChimpMember.merge_fields.DDN = mailChimpMember.merge_fields.BIRTHDAY = customer.BirthDay.ToString("MM/dd", CultureInfo.InvariantCulture);
            }
            
            try {
                // MailChimp identifies a member by the MD5 of the lowercased address. That is why
                // a PUT here creates or updates the member.
                var result = ExecutePut(UrlListMembers + "/" + UtilCrypto.ComputeMd5(customer.Email.ToLower()), mailChimpMember);
                Log(result);
            } catch(WebException e) {
                var msg = e.Message;
                if (e.Response != null) {
                    msg = new StreamReader(e.Response.GetResponseStream()).ReadToEnd();
                    Log(msg);
                    var error = JsonConvert.DeserializeObject<MailChimpError>(msg);
                    // These errors are treated as a permanent refusal for this address. Only they
                    // become FailToSubscribeException. Every other error is logged and thrown
                    // again.
                    if ((error.title == "Invalid Resource" || error.title.StartsWith("Member In Compliance State") || error.title.StartsWith("Forgotten Email Not Subscribed")) && error.detail.Contains(customer.Email)) {
                        throw new FailToSubscribeException(error.title);
                    }
                    ExceptionLog.Log($"Failed to update MailChimp email support for {customer.Email}", new Exception(error.title + " " + error.detail));
                } else {
                    ExceptionLog.Log($"Failed to update MailChimp email support for {customer.Email}", e);
                }

                throw;
            }
        }

        string UrlBase {
            get {
                var dataCenter = "us12";
                var parts = Settings.MailChimpApiKey.Split('-');
                if(parts.Length == 2) {
                    dataCenter = parts[1];
                }
                return $"https://{dataCenter}.api.mailchimp.com/3.0/";
            }
        }

        string ExecuteGet(string relativeUrl) {
            CheckApiPresent();
            Log(relativeUrl);
            return QueryAndLog(webClient => webClient.DownloadString(UrlBase + relativeUrl));
        }

        string ExecutePut(string relativeUrl, object data) {
            CheckApiPresent();
            Log(relativeUrl);
            string json = JsonConvert.SerializeObject(data, Formatting.None, Util.JsonSettings);
            Log(json);
            return QueryAndLog(webClient => webClient.UploadString(UrlBase + relativeUrl, "PUT", json));
        }

        string QueryAndLog(Func<WebClient, string> func) {
            var webClient = GetWebClient();
            var result = func(webClient);
            Log(result);
            return result;
        }

        /// <summary>
        /// MailChimp takes Basic-style auth where only the key matters, so the word before the key
        /// is arbitrary.
        /// </summary>
        WebClient GetWebClient() {
            return new WebClient {
                Headers = {
                    { "Authorization", $"anything {Settings.MailChimpApiKey}" },
                },
                Encoding = Encoding.UTF8,
            };
        }

        IEnumerable<string> GetEmailsByStatus(string status) {
            return GetEmailsFromMembers(ExecuteGet($"{UrlListMembers}?count=100000&fields=members.email_address&status=" + status));
        }

        IEnumerable<string> GetEmailsFromMembers(string json) {
            // An empty or null response gives an empty sequence rather than null.
            return (JsonConvert.DeserializeObject<MailChimpMembers>(json)?.members?.Select(m => m.email_address)) ?? Enumerable.Empty<string>();
        }

        void Log(string msg) {
            LogFile.Log("MailChimpApi", msg);
        }
    }
}
