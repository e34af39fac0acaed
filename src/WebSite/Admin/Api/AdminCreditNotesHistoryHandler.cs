using Oblelor;
using Oblelor.Api;
using static Oblelor.GlobalDb;
using POS=Oblelor.GlobalDb.POS;
using Db=Pos.Shared.Db;
using System;
using System.Collections.Generic;
using System.Web;
using Newtonsoft.Json;
using Pos.Shared;
using Oblelor.Admin.Api.Reports;

namespace WebSite.Admin.Api
{
    /// <summary>
    /// Get credit notes of a customer
    /// </summary>
    public class AdminCreditNotesHistoryHandler : IHttpHandler, IAjaxHandler
    {
        /// <summary>
        /// Url to call this Api
        /// </summary>
        public const string Url = "api/CreditNotesHistory";

        /// <summary>
        /// Url to call this Api
        /// </summary>
        public string HandlerPath
        {
            get { return Url; }
        }

        /// <summary>
        /// Handle Process Request
        /// </summary>
        /// <param name="context"></param>
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/json";

            // A missing or invalid idCustomer becomes 0, which switches to search by date range.
            int idCustomer = Util.StrToInt(context.Request.QueryString["idCustomer"], 0);

            List<Credit> credits;

            if (idCustomer!=0)
            {
                credits = Credit.FindByCustomer(idCustomer);
            }
            else
            {
                // The date range defaults to a month when not given.
                AdminReportUtil.GetDateFromTo(context, out DateTime dateFrom, out DateTime dateTo, defaultTimeframe: AdminReportDefaultTimeFrame.Month);
                credits = Credit.FindByDate(dateFrom, dateTo);
            }

            foreach (var credit in credits)
            {
                // Credits with no transaction (IdTransaction 0) get no WebUrl.
                if (credit.IdTransaction != 0)
                {
                    credit.WebUrl = Util.GetWebUrl(credit.IdTransaction);
                }
            }

            // Serialized with the default JsonConvert settings.
            context.Response.Write(JsonConvert.SerializeObject(credits));
        }

        /// <summary>
        /// My Reusable
        /// </summary>
        public bool IsReusable
        {
            // One instance serves every request, so it must hold no per-request state in fields.
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Get Http Handler
        /// </summary>
        /// <param name="requestContext"></param>
        /// <returns></returns>
        public IHttpHandler GetHttpHandler(System.Web.Routing.RequestContext requestContext)
        {
            return this;
        }
    }
}
