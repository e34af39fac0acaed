using System;
using System.Collections.Specialized;
using System.Globalization;
using Oblelor.Admin.Api;
using Oblelor.Admin.Api.Reports;
using Pos.Shared;
using UtilUrl = WebSite.UtilUrl;

namespace WebSite.Admin
{

    public static class AdminReportUtil
    {
        public const string DateTimeFormat = "yyyy-MM-dd";

        private const string QueryStringFrom = "from";
        private const string QueryStringTo = "to";

        public static GroupedByInfo GetGroupByFromQueryString(NameValueCollection queryStrings, string key)
        {
            var strGroupBy = queryStrings[key];
            if (string.IsNullOrWhiteSpace(strGroupBy))
                return null;
            
            // A positive number is read as an attribute id; other text is parsed as a GroupedBy
            // name, and None counts as no grouping.
            var attrib = Util.StrToInt(strGroupBy, 0);
            if (attrib > 0)
                return new GroupedByInfo(GroupedBy.Attrib) { IdAttrib = attrib };
            
            if (!Enum.TryParse(strGroupBy, out GroupedBy type))
                return null;

            if (type == GroupedBy.None)
                return null;

            return new GroupedByInfo(type);
        }

        /// <summary>
        /// Accepts "yyyy-MM-dd" first, then day/month/year such as "5/3/2024"; null or unparsable
        /// text gives DateTime.MinValue.
        /// </summary>
        public static DateTime ParseDate(string strDate)
        {
            var date = DateTime.MinValue;
            if (strDate != null)
            {
                try
                {
                    date = DateTime.ParseExact(strDate, DateTimeFormat, CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    try
                    {
                        date = DateTime.ParseExact(strDate, "d'/'M'/'yyyy", CultureInfo.InvariantCulture);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return date;
        }

        /// <summary>
        /// MinValue is the "no date" marker, so it gives null rather than a text date.
        /// </summary>
        public static string DateToString(DateTime date)
        {
            if (date == DateTime.MinValue)
                return null;
            return date.ToString(DateTimeFormat);
        }
        
        public static DateTime GetDateFromQueryString(System.Web.HttpContext context)
        {
            return ParseDate(context.Request.QueryString[QueryStringFrom]);
        }
        
        public static DateTime GetDateFromQueryString(NameValueCollection queryString)
        {
            return ParseDate(queryString[QueryStringFrom]);
        }
        
        
        public static void GetDateFromTo(System.Web.HttpContext context, out DateTime from, out DateTime to, AdminReportDefaultTimeFrame defaultTimeframe, bool addExtraDayToConverTime = true)
        {
            GetDateFromTo(context.Request.QueryString, out from, out to, defaultTimeframe, addExtraDayToConverTime);
        }

        public static void GetDateFromTo(NameValueCollection queryString, out DateTime from, out DateTime to, AdminReportDefaultTimeFrame defaultTimeframe, bool addExtraDayToConverTime = true)
        {
            GetDateFromTo(queryString[QueryStringFrom], queryString[QueryStringTo], out from, out to, defaultTimeframe, addExtraDayToConverTime);
        }

        public static void GetDateFromTo(string strDateFrom, string strDateTo, out DateTime from, out DateTime to, AdminReportDefaultTimeFrame defaultTimeframe = AdminReportDefaultTimeFrame.None, bool addExtraDayToConverTime = true)
        {
            from = ParseDate(strDateFrom);

            // The default start is used only when "from" is missing or invalid; an unlisted time
            // frame leaves it at MinValue.
            if (from == DateTime.MinValue)
            {
                switch (defaultTimeframe)
                {
                    case AdminReportDefaultTimeFrame.Month:
                        // Goes back to day 1 of the month, e.g. the 17th minus 16 days.
                        from = DateTime.Today.AddDays(-(DateTime.Today.Day - 1));
                        break;
                    case AdminReportDefaultTimeFrame.Week:
                        // DayOfWeek counts from Sunday as 0, so the week starts on Sunday.
                        from = DateTime.Today.AddDays(-(int)DateTime.Today.DayOfWeek);
                        break;
                    case AdminReportDefaultTimeFrame.Today:
                        from = DateTime.Today;
                        break;
                    case AdminReportDefaultTimeFrame.Yesterday:
                        from = DateTime.Today.AddDays(-1);
                        break;
                    case AdminReportDefaultTimeFrame.SevenDays:
                        from = DateTime.Today.AddDays(-7);
                        break;
                    case AdminReportDefaultTimeFrame.Year:
                        from = DateTime.Today.AddYears(-1);
                        break;
                }
            }

            to = ParseDate(strDateTo);
            if (to == DateTime.MinValue)
                to = DateTime.Today;

            // One day is added so that "to" is an exclusive upper bound covering the whole last
            // day, e.g. to 2024-03-05 becomes 2024-03-06.
            if (addExtraDayToConverTime)
                to = to.AddDays(1);
        }

        /// <summary>
        /// Month reports keep the start implied; other frames redirect once so the URL shows
        /// explicit dates.
        /// </summary>
        public static void RedirectToDefaultDateIfNeeded(System.Web.HttpContext context, AdminReportDefaultTimeFrame timeFrame)
        {
            if (timeFrame == AdminReportDefaultTimeFrame.Month)
                return;
            
            var from = GetDateFromQueryString(context);
            if (from == DateTime.MinValue)
            {
                // No extra day is added here, so the "to" shown in the URL stays the last day
                // included.
                GetDateFromTo(context, out from, out var to, timeFrame, false);
                var url = UtilUrl.AppendQueryString(context.Request.RawUrl, QueryStringFrom, DateToString(from), false);
                url = UtilUrl.AppendQueryString(url, QueryStringTo, DateToString(to), false);
                    
                context.Response.Redirect(url);
            }
    }
    }
}
