using Oblelor.Api;
using Pos.Shared;
using System.Linq;
using System.Web;

namespace WebSite.Api {
	/// <summary>
	/// The page of a transaction (Transaction.GetWebUrl): the store, the date, the number, the lines, the taxes, the total
	/// and the payments, as HTML. The server downloads it itself, without a login, for the e-mails (a deleted transaction,
	/// a supplier order).
	/// </summary>
	public class ApiTransaction : IAjaxHandler {
		/// <summary>
		/// Amount cells are right-aligned and never wrap.
		/// </summary>
		private const string StyleAmount = "text-align: right; white-space: nowrap; padding-left: 1.2rem";

		public bool IsReusable => false;

		public string HandlerPath => "transaction";

		public void ProcessRequest(HttpContext context) {
			HttpResponse response = context.Response;
			response.ContentType = "text/html";

			// A missing or non-numeric id becomes 0.
			Transaction transaction = Transaction.Select(Util.StrToInt(context.Request.QueryString["id"], 0));
			if (transaction == null) {
				// A 404 with a bilingual plain message, still sent as text/html.
				response.StatusCode = 404;
				response.Write("Transaction not found / transaction non trouvée");
				return;
			}

			response.Write($@"<!DOCTYPE html>
<html>
<head><meta http-equiv=""Content-Type"" content=""text/html; charset=UTF-8""/><title>Transaction {transaction.IdStr}</title></head>
<body style=""font-family: Arial, sans-serif"">
<h2>{HttpUtility.HtmlEncode(DatabaseInterface.GetStoreName(transaction.IdStore))}</h2>
<div>Transaction #{transaction.IdStr}</div>
<div>{Util.DateTimeToString(transaction.DateCreated)}</div>
<table style=""margin-top: 20px"">
<tr><th>Qté</th><th>Article</th><th style=""{StyleAmount}"">Prix</th><th style=""{StyleAmount}"">Sous-total</th></tr>");

			foreach (TransactionLine line in transaction.Lines) {
				// The line title is Desc, else the product title with its brand, else the product
				// code. Only the title and the store name are HTML-encoded.
				string title = string.IsNullOrWhiteSpace(line.Desc) ? line.Product?.TitleWithBrand ?? line.ProductCode : line.Desc;
				response.Write($@"
<tr><td>{Util.DecimalToString(line.Qty, false)}</td><td>{HttpUtility.HtmlEncode(title)}</td><td style=""{StyleAmount}"">{Util.AmountToCurrency(line.UnitPrice)}</td><td style=""{StyleAmount}"">{Util.AmountToCurrency(line.SubTotal)}</td></tr>");
			}

			response.Write($@"
<tr><td colspan=""3"">Taxe 1</td><td style=""{StyleAmount}"">{Util.AmountToCurrency(transaction.Tax1)}</td></tr>
<tr><td colspan=""3"">Taxe 2</td><td style=""{StyleAmount}"">{Util.AmountToCurrency(transaction.Tax2)}</td></tr>
<tr style=""font-weight: bold""><td colspan=""3"">Total</td><td style=""{StyleAmount}"">{Util.AmountToCurrency(transaction.Total)}</td></tr>");

			if (transaction.Payment?.Amounts != null) {
				// Payment methods with a zero amount are skipped.
				foreach (var payment in transaction.Payment.Amounts.Where(p => p.Value != 0M)) {
					response.Write($@"
<tr><td colspan=""3"">{payment.Key}</td><td style=""{StyleAmount}"">{Util.AmountToCurrency(payment.Value)}</td></tr>");
				}
			}

			response.Write(@"
</table>
</body>
</html>");
		}

		public System.Web.IHttpHandler GetHttpHandler(System.Web.Routing.RequestContext requestContext) {
			return this;
		}
	}
}
