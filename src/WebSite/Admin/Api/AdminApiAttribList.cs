using Oblelor;
using Oblelor.Api;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.SessionState;

namespace WebSite.Admin.Api
{
	/// <summary>
	/// Only a list of attributes is served; each one becomes an Id and Title pair.
	/// </summary>
	public class AdminApiAttribList : ApiBaseJson
	{
		public override string HandlerPath => "admin/api/attrib/list";
		public override object _ProcessRequest(HttpContext context)
		{
			var list = GlobalDb.DefaultNotNull.Attributs.Find().Select(a => new {Id = (int)a.Id, Title = AttributWithNote(a)});
			return list;
		}

		/// <summary>
		/// Example: name "Color" with note "web only" gives "Color (web only)". A blank or
		/// whitespace note adds nothing.
		/// </summary>
		private string AttributWithNote(Attribut att)
		{
			StringBuilder sb = new StringBuilder(att.Name);
			if (!string.IsNullOrWhiteSpace(att.InternalNote))
			{
				sb.Append(" (" + att.InternalNote + ")");
			}
			return sb.ToString();
		}
		public AdminApiAttribList()
			: base(true)
		{
		}
	}

	/// <summary>
	/// Needs session state because the store-access filter below reads the session.
	/// </summary>
	public class AdminApiCashierCountList : ApiBaseJson, IReadOnlySessionState, IRequiresSessionState
	{
		public override string HandlerPath => "admin/api/cashier-count-list";
		public override object _ProcessRequest(HttpContext context)
		{
			AdminReportUtil.GetDateFromTo(context, out var from, out var to, Oblelor.Admin.Api.Reports.AdminReportDefaultTimeFrame.Today, false);
			var list = Pos.Shared.CashierCounts.FindByDate(from, to);
			// The date query is not limited by store, so counts for stores the session cannot
			// access are removed here.
			return list.Where(c => SessionVariable.HasAccess(c.IdStore));
		}

		public AdminApiCashierCountList()
			: base(true)
		{
		}
	}

}
