using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using Oblelor.Api;
using Oblelor;
using Db = Pos.Shared.Db;
using Pos.Shared;

namespace WebSite.Admin.Api
{
    /// <summary>
    /// Lists reservations holding a security deposit, for the deposits report.
    /// </summary>
    public class AdminSecurityDepositHandler : ApiBaseJson
    {
        public const string Url = "api/securitydeposits";

        public override string HandlerPath
        {
            get { return Url; }
        }

        public override object _ProcessRequest(HttpContext context)
        {
            var summaryList = new List<SecurityDepositSummary>();
            
            // Only reservations with a non-zero deposit are kept. A negative deposit is included.
            var reservations = InternetOrder.FindReservations().Where(r=>r.SecurityDepositMade!=0);

            foreach (var reservation in reservations)
            {
                var s = new SecurityDepositSummary();
                s.SecurityDepositAmount = reservation.SecurityDepositMade;
                s.Date = reservation.Date;
                // The reservation amount is the last known total, not a recomputed one.
                s.ReservationAmount = reservation.TotalLastKnown;
                s.Invoice = reservation.IdStr;
                s.WebUrl = Util.GetWebUrl(reservation.Id, false);
                s.IdCustomer = reservation.IdCustomer;
                // The name comes from the customer table by id. The phone is null when the
                // reservation has no Customer.
                s.CustomerName = Db.Customers.GetName(reservation.IdCustomer);
                s.CustomerPhone = reservation.Customer?.Phone;
                summaryList.Add(s);
            }
            
            return summaryList;
        }
    }

    public class SecurityDepositSummary
    {
        public string CustomerName;
        public string CustomerPhone;
        public decimal ReservationAmount;
        public decimal SecurityDepositAmount;
        public DateTime Date;
        public string Invoice;
        public string WebUrl;
        public int IdCustomer;
    }
}
