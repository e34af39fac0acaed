using System;
using System.Collections.Generic;
using System.IO;
using WebSite;
using Pos.Shared;

namespace Oblelor.Modules.Probance
{
    /// <summary>
    /// Writes the sales CSV: one row per sold line for customers who have an email.
    /// </summary>
    public class ProbanceExportTransactions
    {
        public readonly IDatabase Db;
        private readonly IEnumerable<Transaction> _transactions;
        private readonly ProbanceSettings _settings;

        public ProbanceExportTransactions(IDatabase db, IEnumerable<Transaction> transactions, ProbanceSettings settings)
        {
            Db = db;
            _transactions = transactions;
            _settings = settings;
        }

        public void GenerateFile(MemoryStream stream)
        {
            Culture.Lang = _settings.Lang;
            var csv = new CsvWriter(stream);
            csv.Separator = ';';
            csv.WriteRecords(
                "email",
                "event_date",
                "product_id",
                "article_id",
                "quantity",
                "amount_vat",
                "order_id",
                "cart_id",
                "origine"
            );
            foreach (var transaction in _transactions)
            {
                var customer = transaction.Customer;
                // Sales without a customer email are left out, since email is the key column here.
                if (string.IsNullOrWhiteSpace(customer?.Email)) continue;

                transaction.LoadLines();
                foreach (TransactionLine line in transaction.Lines)
                {
                    var product = line.Product;
                    // Returns, zero-priced lines and the security deposit product are excluded.
                    if (product == null || line.Qty <= 0 || line.SubTotal <= 0 || product.Code == "DepotSecurite") continue;

                    var produitArticle = ProbanceProduitArticle.Convert(Db, product);
                    // Origin is "Internet" for web sales, otherwise the store name cut to 15
                    // characters.
                    var storeName = transaction.IsWeb ? "Internet" : Db.Stores.GetStoreName(transaction.IdStore).StringTrimMaxLength(15);
                    csv.WriteRecords(
                        customer.Email,
                        ProbanceUtil.FormatDateTime(transaction.DateCreated),
                       produitArticle.ProductId,
                        produitArticle.ArticleId,
                        ProbanceUtil.FormatInteger(line.Qty),
                        ProbanceUtil.FormatAmount(line.SubTotal),
                        transaction.Id.ToString(),
                        InternetOrder.GetStringId(transaction.IdInternetOrder), //idCart
                        storeName
                    );
                }
            }
            csv.Flush();
        }
    }
}
