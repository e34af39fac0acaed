using System;
using System.Collections.Generic;
using System.Net.Http;
using Oblelor.Database;
using Oblelor.Models;
using Oblelor.Security;
using Newtonsoft.Json;
using Pos;
using Pos.Shared;

namespace Oblelor.Modules.MailChimp {
    /// <summary>
    /// Thrown when MailChimp refuses to subscribe an address. The caller then turns the newsletter
    /// off locally.
    /// </summary>
    public class FailToSubscribeException : OblelorException {
        public FailToSubscribeException(string message) : base(message) { }
    }

    public class MailChimpLists
    {
        public MailChimpList[] lists;

    }

    public class MailChimpList
    {
        public string id;
        public string name;
        public MailChimpStats stats;

    }

    public class MailChimpMembers
    {
        public MailChimpMember[] members;

    }

    /// <summary>
    /// Field names match the MailChimp JSON members. status_if_new applies only when a PUT creates
    /// the member.
    /// </summary>
    public class MailChimpMember
    {
        public string email_address;
        public string status;
        public string status_if_new;
        public string language;
        public MailChimpMemberMergedField merge_fields;

    }

    /// <summary>
    /// Each name is sent under both an English and a French merge tag, so that lists using either
    /// tag are filled.
    /// </summary>
    public class MailChimpMemberMergedField {
        public string FNAME;
        public string PRENOM;
        public string LNAME;
        public string NOM;
        public string BIRTHDAY;
        public string DDN;
    }

    public class MailChimpError {
        public string type;
        public string title;
        public int status;
        public string detail;
    }

    public class MailChimpStats
    {
        public int member_count;
        
    }

    /// <summary>
    /// Keeps the customer newsletter flag in step with MailChimp by reacting to customer database
    /// events. Dispose removes the handlers that Register adds.
    /// </summary>
    public class MailChimpCustomerSync : IOblelorModule, IDisposable
    {
        readonly IDatabase _db;
        public MailChimpSetting MailChimpSettings;

        IMailChimpApi _api;

        /// <summary>
        /// Created on first use, so a test can set its own implementation before that.
        /// </summary>
        public IMailChimpApi Api {
            get { return _api ?? (_api = new MailChimpApi(MailChimpSettings)); }
            set { _api = value; }
        }

        public MailChimpCustomerSync(IDatabase database )
        {
            _db = database;
            MailChimpSettings = new MailChimpSetting(_db.Settings);
        }

        public void Register() {            
            _db.Customers.OnInserted += Customers_OnInserted;
            _db.Customers.OnDeleted += Customers_OnDeleted;
            _db.Customers.OnUpdatedWithPrevious += Customers_OnUpdatedWithPrevious;
        }

        /// <summary>
        /// Syncs only when the newsletter flag changed. A null previous value skips the sync.
        /// </summary>
        private void Customers_OnUpdatedWithPrevious(Customer currentElement, Customer previousElement) {
            if (previousElement == null) return;
            if (currentElement.Newsletter == previousElement.Newsletter) return;
            SyncWithMailChimp(currentElement);
        }

        /// <summary>
        /// A deleted subscriber is sent as unsubscribed.
        /// </summary>
        void Customers_OnDeleted(IStandardObject c) {
            if (c is Customer customer && customer.Newsletter) {
                customer.Newsletter = false;
                SyncWithMailChimp(customer);
            }
        }

        void Customers_OnInserted(Customer customer) {
            if (customer.Newsletter) {
                SyncWithMailChimp(customer);
            }
        }

        /// <summary>
        /// Pulls the unsubscribed and cleaned addresses from MailChimp and clears the local flag.
        /// Returns how many customers changed.
        /// </summary>
        public int SyncUnsubscribe() {
            return UnsubscribeInOblelor(Api.GetEmailsToUnsubscribe());
        }
  
        void SyncWithMailChimp(Customer customer) {
            if (customer == null) return;
            if (string.IsNullOrWhiteSpace(customer.Email)) return;
            if (!MailChimpSettings.IsMailChimpEnabled) return;
            // Errors are only logged, so a MailChimp failure never stops the customer save that
            // raised the event.
            try{
                _SyncWithMailChimp(customer);
            }catch(Exception) {
                Log($"Error while sync with MailChimp of {customer}");
            }
        }

        void _SyncWithMailChimp(Customer customer) {
            try {
                Log($"sync {customer} with MailChimp");
                Api.SyncToMailChimp(customer);
            }catch(FailToSubscribeException) {
                UnsubscribeInOblelor(customer);
            }
        }

        int UnsubscribeInOblelor(IEnumerable<string> emails) {
            var n = 0;
            foreach(var email in emails) {
                var customer = _db.Customers.GetByEmail(email);
                if (customer == null) continue;
                if (UnsubscribeInOblelor(customer)) n++;
            }
            return n;
        }

        /// <summary>
        /// Saving here raises OnUpdatedWithPrevious with the flag now false, which sends an
        /// unsubscribe back to MailChimp.
        /// </summary>
        bool UnsubscribeInOblelor(Customer customer) {
            if (customer.Newsletter) {
                customer.Newsletter = false;
                _db.Customers.Save(customer);
                return true;
            }
            return false;
        }

        void Log(string msg) {
            LogFile.Log("mailchip", msg);
        }

        public void Dispose() {
            _db.Customers.OnInserted -= Customers_OnInserted;
            _db.Customers.OnDeleted -= Customers_OnDeleted;
            _db.Customers.OnUpdatedWithPrevious -= Customers_OnUpdatedWithPrevious;
        }
    }
}
