using System;
using System.Collections.Generic;
using System.Web;
using System.Web.SessionState;
using Oblelor.Api;
using Oblelor;
using Db = Pos.Shared.Db;
using Pos.Shared;

namespace WebSite.Admin.Api
{
    /// <summary>
    /// Sums all credit notes per customer and lists those with a non-zero balance.
    /// </summary>
    public class ApiCreditNotes : ApiBaseJson
    {
        public const string Url = "api/creditnotes";

        public override string HandlerPath
        {
            get { return Url; }
        }

        public override object _ProcessRequest(HttpContext context)
        {
            var summary = new Dictionary<int, CreditNotesSummary>();

            foreach (var c in Credit.FindAll())
            {
                CreditNotesSummary s;
                // Credits are grouped by IdCustomer, including id 0.
                if (!summary.TryGetValue(c.IdCustomer, out s))
                {
                    s = new CreditNotesSummary();
                    s.IdCustomer = c.IdCustomer;
                    summary[s.IdCustomer] = s;
                }
                // The Last* fields follow the last credit enumerated by FindAll.
                s.Balance += c.Amount;
                s.LastDate = c.Date;
                s.LastEmployee = c.Employee;
                s.LastAmount = c.Amount;
                s.LastTransaction = c.IdTransaction;
            }

            // Remove credit notes without amount (after a deletion)
            var todelete = new List<int>();
            // Only balances of exactly 0 are removed, for example +20 then -20.
            foreach (var i in summary)
                if (i.Value.Balance == 0)
                    todelete.Add(i.Key);
            // A second pass is needed because a Dictionary can't be changed while it is
            // enumerated.
            foreach (var i in todelete)
                summary.Remove(i);


            // Fill gaps
            foreach (var i in summary)
            {
                // Customer has been given?
                var cust = Db.Customers.Get(i.Key);
                if (cust != null)
                {
                    i.Value.CustomerName = cust.Name;
                    i.Value.CustomerPhone = cust.Phone;
                }
                else
                    i.Value.CustomerName = i.Key.ToString();

                // WebUrl
                if (i.Value.LastTransaction != 0)
                {
                    i.Value.WebUrl = Util.GetWebUrl(i.Value.LastTransaction);
                }
            }

            return summary.Values;
        }
    }
 
    public class CreditNotesSummary
    {
        public string CustomerName;
        public string CustomerPhone;
        public decimal Balance;
        public decimal LastAmount;
        public DateTime LastDate;
        public string LastEmployee;
        public int LastTransaction;
        public string WebUrl;
        public int IdCustomer;
    }
}
