using Oblelor.Admin.Api.Customers;
using Oblelor.Api;
using Db = Pos.Shared.Db;
using Pos.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace WebSite.Admin.Api
{
    public class ApiBirthday : ApiBaseJson
    {
        /// <summary>
        /// Url to call this Api
        /// </summary>
        public static string Url = "admin/api/birthday";

        /// <summary>
        /// Url to call this Api
        /// </summary>
        public override string HandlerPath => Url;

        /// <summary>
        /// Handle Process Request
        /// </summary>
        /// <param name="context"></param>
        /// <returns>Result Object</returns>
        public override object _ProcessRequest(HttpContext context)
        {
            // Birthday lists are never cached.
            context.Response.Cache.SetCacheability(HttpCacheability.NoCache);

            // filter is a month from 1 to 12. A missing filter or 0 means every month, and other
            // values match nobody.
            int filterMonth = Util.StrToInt(context.Request.QueryString["filter"], 0);

            List<CustomerReport> customers = new List<CustomerReport>();
            List<Customer> customerList = Db.Customers.Find().ToList();
            foreach (Customer customer in customerList)
            {
                // DateTime.MinValue marks a customer without a birthday, who is always left out.
                if (customer.BirthDay == DateTime.MinValue) continue;

                if (filterMonth!=0)
                {
                    if (filterMonth!= customer.BirthDay.Month) continue;
                }

                customers.Add(new CustomerReport(customer));
            }

            // Regions are filled only when enabled. A city mapping to 0 or to an unknown region
            // leaves Region unset.
            if (Pos.Shared.Settings.Current.EnableRegion)
            {
                // ToDictionary throws if two regions share an Id.
                var regionMapping = AdminRegion.All.ToDictionary(a => a.Id, a => a.Name);

                foreach (var cust in customers)
                {
                    int regionId = Pos.Shared.Settings.Current.GetRegionFromCity(cust.City);
                    if (regionId != 0 && regionMapping.TryGetValue(regionId, out string name))
                    {
                        cust.Region = name;
                    }
                }
            }

            return customers;
        }
    }
}
