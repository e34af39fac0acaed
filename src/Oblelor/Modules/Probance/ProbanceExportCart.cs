using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using WebSite;
using Pos.Shared;

namespace Oblelor.Modules.Probance
{
    /// <summary>
    /// Writes the cart CSV: one row per cart line that still has a product.
    /// </summary>
    public class ProbanceExportCart
    {
        private readonly IDatabase _db;
        private readonly List<InternetOrder> _carts;
        private readonly ProbanceSettings _settings;

        public ProbanceExportCart(IDatabase db, List<InternetOrder> carts, ProbanceSettings settings)
        {
            _db = db;
            _carts = carts;
            _settings = settings;
        }

        public void GenerateFile(MemoryStream stream)
        {
            // Sets the shared culture language to the export language before any text is produced.
            Culture.Lang = _settings.Lang;
            var csv = new CsvWriter(stream);
            // Semicolon separator; the header and each row must keep the same seven columns in the
            // same order.
            csv.Separator = ';';

            csv.WriteRecords(
                "customer_id",
                "event_date",
                "product_id",
                "article_id",
                "quantity",
                "amount_vat",
                "cart_id"
            );
            foreach (var cart in _carts)
            {
                foreach (var line in cart.Lines)
                {
                    var product = line.Product;
                    // Lines whose product is gone are dropped, so a cart may produce no rows at
                    // all.
                    if (product == null) continue;

                    var produitArticle = ProbanceProduitArticle.Convert(_db, product);
                    csv.WriteRecords(
                        cart.IdCustomer,
                        ProbanceUtil.FormatDateTime(cart.DateModified),
                        produitArticle.ProductId,
                        produitArticle.ArticleId,
                        ProbanceUtil.FormatNumber(line.Quantity),
                        ProbanceUtil.FormatAmount(line.SubTotal),
                        cart.IdStr
                    );
                }
            }
            csv.Flush();
        }
    }
}
