using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using ClosedXML.Excel;
using Oblelor.Api;
using Oblelor.Admin.Api.Reports;
using Newtonsoft.Json;
using Pos.Shared;
using WebSite;
using WebSite.Admin;
using WebSite.Api;
using WebSite.Models;
using WebSite.Reports;

namespace Oblelor.Admin.Api
{
    /// <summary>
    /// Streams an Excel workbook with one row per sales transaction line in the date range and
    /// stores.
    /// </summary>
    public class AdminDownloadSalesByPromotion : ApiBaseText
    {
        public const string UrlPath = "Api/SalesByPromotion";
        public const string QueryPromoHash = "promohash";

        public override string HandlerPath => UrlPath;

        protected override void _ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "application/vnd.ms-excel";
            context.Response.Cache.SetCacheability(HttpCacheability.NoCache);

            // Month is passed as the default timeframe for the from/to dates.
            AdminReportUtil.GetDateFromTo(context, out DateTime from, out DateTime to, AdminReportDefaultTimeFrame.Month, true);

            HashSet<int> idStores = Util.ParseHash(context.Request.QueryString["idStore"]);
            // A promohash of 0, from a missing or unparsable value, keeps every line.
            int promoHash = Util.StrToInt(context.Request[QueryPromoHash]);

            context.Response.Headers.Add("content-disposition", "attachment;filename=ventes-avec-rabais" + promoHash
                                                                + ".xls");

            var wb = new XLWorkbook();
            var sheet = wb.AddWorksheet("Promotions");
            sheet.Columns("A,E").Width = 21;
            sheet.Columns("B,F").Width = 17;
            sheet.Columns("N").Width = 40;
            sheet.Columns("H,I,L").Style.NumberFormat.NumberFormatId = 2;
            sheet.Columns("K,M").Style.NumberFormat.Format = "0%";
            sheet.Row(1).Style.Font.Bold = true;
            int row = 1;
            Spreadsheet.Write(sheet, row++, "Date", "# facture", "Client", "Employé", "Article vendu", "Qté Vendu",
                              "Nb articles en rabais", "Prix Unitaire", "Prix vendu", "Rabais accordée", "% rabais",
                              "Coût", "% profit", "Nom de la promotion");

            var transactions = Transaction.FindByDate(from, to, TransactionType.Sales, idStores);

            foreach (Transaction transaction in transactions)
            {
                transaction.LoadLines();
                foreach (TransactionLine line in transaction.Lines)
                {
                    // A line with no promotional code yields a null hash, which never equals a
                    // non-zero promoHash, so such lines are dropped when filtering.
                    if (promoHash != 0 && promoHash != line.PromotionalCodeUsed?.GetHashCode()) continue;

                    var product = Product.Cache(line.IdProduct);
                    var costAmount = decimal.Zero;
                    var profitPct = decimal.Zero;
                    // An unknown product leaves cost and profit at zero and the title and unit
                    // price blank.
                    if (product != null)
                    {
                        // Uses the product's current cost: cost 4 × qty 3 = 12; with subtotal 20,
                        // profit is (20 − 12) / 20 = 0.40, shown as 40%.
                        costAmount = product.CostTotal * line.Qty;
                        if (line.SubTotal != decimal.Zero)
                        {
                            profitPct = (line.SubTotal - costAmount) / line.SubTotal;
                        }
                        else
                        {
                            // A zero subtotal is marked as −1, which shows as −100%.
                            profitPct = decimal.MinusOne;
                        }
                    }

                    decimal discountPct = default(decimal);
                    if (line.SubTotal + line.Discount != decimal.Zero)
                    {
                        // Discount as a share of the pre-discount amount: subtotal 80 and discount
                        // 20 give 20 / 100 = 20%.
                        discountPct = line.Discount / (line.SubTotal + line.Discount);
                    }

                    decimal qtyDiscount = default(decimal);
                    if (line.Discount != decimal.Zero)
                    {
                        // The whole line quantity counts as discounted whenever the line has any
                        // discount.
                        qtyDiscount = qtyDiscount + line.Qty;
                    }

                    Spreadsheet.Write(sheet, row++, transaction.DateCreated, transaction.Id,
                                      Db.Customers.GetName(transaction.IdCustomer),
                                      transaction.ServedByEmployeeBy, product?.TitleFull, line.Qty, qtyDiscount,
                                      product?.Price,
                                      line.SubTotal,
                                      line.Discount, discountPct, costAmount, profitPct, line.PromotionalCodeUsed);
                }
            }

            wb.SaveAs(OutputStream);
        }

        public AdminDownloadSalesByPromotion() : base(true)
        {
        }
    }
}
