using System.Linq;
using System.Web;
using System.Web.SessionState;
using Oblelor;
using Oblelor.Api;
using Oblelor.Database;
using Pos.Shared;

namespace WebSite.Admin.Api
{
	public class AdminApiAttribValuesList : ApiBaseJson
	{
		public override string HandlerPath => "admin/api/attribvalues/list";

		public override object _ProcessRequest(HttpContext context)
		{
			var idAttrib = Util.StrToInt(context.Request.QueryString["id"]);
			var attr = Db.Attributs.Cache(idAttrib);
			// An id with no cached attribute returns null rather than an empty list.
			if (attr == null) return null;
			
			// Values keep the attribute's sorted order.
			var list = attr.ValuesSorted.Select(a => new {Id = (int)a.Id, Title = a.Title});

			return list;
		}

		public AdminApiAttribValuesList()
			: base(true)
		{
		}
	}
}
