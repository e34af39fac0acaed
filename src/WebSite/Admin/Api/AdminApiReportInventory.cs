using Oblelor.Api;
using Pos.Shared;
using System.Linq;
using System.Web;
using WebSite.Reports;

namespace WebSite.Admin.Api
{
    public class AdminApiReportInventory : ApiBaseJson
    {
        public override string HandlerPath => "/admin/api/report/list";
        public override object _ProcessRequest(HttpContext context)
        {
            // All saved inventory reports, newest first.
            return ReportBase.Find("inventory").OrderByDescending(f => f.Date);
        }
    }
}
