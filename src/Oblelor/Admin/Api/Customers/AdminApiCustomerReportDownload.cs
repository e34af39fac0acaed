/*
 * Builds a customer sales report as a CSV download, using a Filter read from the request body,
 * query string or form. Each customer gets one summary row with its name and purchase total,
 * followed by one row per product and unit price pair. Those rows are ordered by subtotal, largest
 * first, and gift cards and the "DepotSecurite" product are left out.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.SessionState;
using Oblelor.Api;
using Oblelor.Database;
using Newtonsoft.Json;
using Pos.Shared;
using WebSite;
using WebSite.Api;

namespace Oblelor.Admin.Api.Customers
{
    public class AdminApiCustomerReportDownload : ApiBaseText, IReadOnlySessionState
    {
        public AdminApiCustomerReportDownload() : base(true) { }
        
        public override string HandlerPath
        {
            get { return "admin/api/customers/download"; }
        }

        protected override void _ProcessRequest(HttpContext context)
        {
            var input = ApiHelper.HttpRequestToObject<Filter>(context.Request.InputStream, context.Request.QueryString, context.Request.Form);

            context.Response.ContentType = "text/csv";
            context.Response.Cache.SetCacheability(HttpCacheability.NoCache);

            var result = new AdminApiCustomerReport().Process(input);
            // Disposing the writer also closes the response output stream. Encoding.Unicode writes
            // UTF-16 with a byte order mark.
            using (var streamWriter = new StreamWriter(context.Response.OutputStream, Encoding.Unicode))
            {
                streamWriter.WriteLine("sep=,"); //Explicitly declare deliniator to Excel
                streamWriter.WriteLine("Client,Quantity,Produit,Prix Unitaire,Sous Total,Total");
                foreach (var c in result)
                {
                    streamWriter.Write(CsvWriter.Escape(c.Name));
                    // The five empty fields place the customer's amount under the Total column.
                    streamWriter.Write(",,,,,");
                    streamWriter.WriteLine(Util.AmountToString(c.AmountPurchase));

                    if (c.Transactions != null)
                    {
                        // Lines must be loaded here, before the SelectMany below reads them.
                        foreach (var t in c.Transactions) t.LoadLines();

                        // Product 12 sold at 5.00 and at 6.00 gives two groups, keyed "12_5" and
                        // "12_6", so it shows as two rows.
                        var lines = c.Transactions.SelectMany(c => c.Lines).GroupBy(line => line.IdProduct.ToString() + "_" + line.UnitPrice).OrderByDescending(g => g.Sum(lines => lines.SubTotal)); ;
                        foreach (var line in lines)
                        {
                            var p = Product.Cache(line.First().IdProduct);
                            if (p is object && (p.IsGiftCard || p.Code == "DepotSecurite")) continue;

                            // The leading comma leaves the Client column empty. InvariantCulture
                            // keeps a dot as the decimal separator, so amounts don't clash with
                            // the comma delimiter.
                            streamWriter.WriteLine(string.Format(CultureInfo.InvariantCulture, ",{0},{1},{2:0.00},{3:0.00}", line.Sum(g => g.Qty), p != null ? CsvWriter.Escape(p.TitleFull) : line.First().IdProduct.ToString(), line.First().UnitPrice, line.Sum(g => g.SubTotal)));
                        }
                    }
                }
            }
        }
    }
}
