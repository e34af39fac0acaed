using Oblelor.Admin.Api;
using Oblelor.Admin.Api.Reports;
using Oblelor.Api;
using ReportBuyInvSell = Oblelor.Admin.Api.ReportBuyInvSell;
using Pos.Shared;
using System;
using System.Linq;

namespace WebSite.Admin.Api
{
    /// <summary>
    /// Admin Reports Buy Inv Sell Handler
    /// </summary>
    public class AdminApiReportBuyInvSell : ApiBaseJson
    {
        /// <summary>
        /// Handler Path 
        /// </summary>
        public override string HandlerPath => "/admin/api/report/buy-inv-sell";

        /// <summary>
        /// Process Request.
        /// </summary>
        /// <param name="context"></param>
        /// <returns>Result object</returns>
        public override object _ProcessRequest(System.Web.HttpContext context)
        {
            //Get Date from and Date to
            AdminReportUtil.GetDateFromTo(context, out DateTime dateFrom, out DateTime dateTo, defaultTimeframe: AdminReportDefaultTimeFrame.SevenDays);    
            // Dates default to a seven-day timeframe when not given. Up to three grouping levels
            // come from group1, group2 and group3.
            GroupedByInfo group1 = AdminReportUtil.GetGroupByFromQueryString(context.Request.QueryString, "group1");
            GroupedByInfo group2 = AdminReportUtil.GetGroupByFromQueryString(context.Request.QueryString, "group2");
            GroupedByInfo group3 = AdminReportUtil.GetGroupByFromQueryString(context.Request.QueryString, "group3");

            // Filters depend on both the query string and the current employee, so two users may
            // get different rows for the same URL.
            FilterOption filters = new FilterOption(Db.Attributs, context.Request.QueryString, SessionVariable.CurrentEmployee);

            // Rows with no value for a grouping are labelled with "*" followed by the translated
            // "NotDefined" text.
            ReportBuyInvSell.ComputeReportInventoryResult compute = new ReportBuyInvSell.ComputeReportInventoryResult(Db, "*" + Translation.GetText("NotDefined"), filters);

            // Generate the Report
            return compute.Compute(dateFrom, dateTo, group1, group2, group3);
        }
    }
}
