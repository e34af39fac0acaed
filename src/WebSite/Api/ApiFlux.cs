using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using Oblelor.Api;
using Pos.Shared;

namespace WebSite.Api {
	/// <summary>
	/// Summary description for Flux
	/// </summary>
	public class ApiFlux : IAjaxHandler {
		public string HandlerPath => "flux";

		public void ProcessRequest(HttpContext context) {
			context.Response.ContentType = "text/xml";
			context.Response.ContentEncoding = Encoding.UTF8;
			context.Response.Cache.SetCacheability(HttpCacheability.Public);
			context.Response.Cache.SetMaxAge(TimeSpan.FromHours(1));
			// Any lang value other than exactly "en" renders in French. That includes a missing
			// value or "EN".
			Translation.Lang = string.Equals(context.Request.QueryString["lang"], "en") ? "en" : "fr";

			// Chercher les produits
			StreamWriter streamWriter = new StreamWriter(context.Response.OutputStream, Encoding.UTF8);
			// Keeps products flagged for export, or all of them when ExportAll is on. Products
			// failing CanBeExported are always left out.
			IEnumerable<Product> products = Product.AllWebSite().Where(p => (p.ToBeExported || Pos.Shared.Settings.Current.ExportAll) && p.CanBeExported);

			// En preview, une catégorie spécifique pour aider au débogage
			int idCatFilter = Util.StrToInt(context.Request.QueryString["idCat"], 0);
			// An idCat of 0, or one that is missing or not numeric, keeps every category.
			if (idCatFilter != 0) {
				products = products.Where(p => p.IdCategoriesComplete.Contains(idCatFilter));
			}

			FacebookCommerceExport.ExportProduct(products, streamWriter, Pos.Shared.Settings.Current);
		}

		public bool IsReusable => true;

		public System.Web.IHttpHandler GetHttpHandler(System.Web.Routing.RequestContext requestContext) {
			return this;
		}
	}

	class ApiFacebookCommerce : IAjaxHandler {
		public string HandlerPath => "api/facebook-commerce";

		public void ProcessRequest(HttpContext context) {
			// This is the same feed under a second route. A fresh ApiFlux handles each request.
			new WebSite.Api.ApiFlux().ProcessRequest(context);
		}

		public bool IsReusable => true;

		public System.Web.IHttpHandler GetHttpHandler(System.Web.Routing.RequestContext requestContext) {
			return this;
		}
	}
}
