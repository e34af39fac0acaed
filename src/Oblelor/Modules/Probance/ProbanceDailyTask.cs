using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Oblelor.IO;
using Pos.Shared;

namespace Oblelor.Modules.Probance
{
    /// <summary>
    /// Daily full export: catalog, customers, carts and sales since the last export, under
    /// date-stamped names.
    /// </summary>
    public class ProbanceDailyTask : ProbanceTaskBase
    {
        public override string TaskName => nameof(ProbanceDailyTask);

        public ProbanceDailyTask(IDatabase db, ProbanceSettings settings, IUploadStream uploadStream) : base(db, settings, uploadStream)
        {
        }

        public ProbanceTaskResult Run()
        {
            try
            {
                var result = new ProbanceTaskResult();
                var exportStart = DateTime.Now;

                var export = new ProbanceExportArticle(_db, Product.AllWebSite().ToList(), _settings);
                var productStream = new MemoryStream();
                var articleStream = new MemoryStream();
                Log("Generating product/articles...");
                export.GenerateFiles(productStream, articleStream);
                result.Files.Add(UploadStream(productStream, GetFileName("product_catalog")));
                result.Files.Add(UploadStream(articleStream, GetFileName("article_catalog")));

                Log("Generating customers...");
                result.Files.Add(UploadStream(ExportCustomers(), GetFileName("customer")));

                Log("Generating carts...");
                result.Files.Add(UploadStream(ExportCarts(GetCartsToExport()), GetFileName("panier")));

                Log("Generating transactions...");
                result.Files.Add(UploadStream(ExportTransactions(GetTransactionsToExport()), GetFileName("transaction")));

                // Set only once all uploads succeed; any failure leaves it unchanged so the next
                // run covers the same period again.
                _settings.LastExport = exportStart;
                return result;
            }
            catch (Exception ex)
            {
                ExceptionLog.Log(nameof(ProbanceDailyTask), ex);
                Log("Error " + ex.Message +" "+ ex.StackTrace);
                throw;
            }
        }

        private List<Transaction> GetTransactionsToExport()
        {
            // A first export, with no date stored, reaches back two years of sales.
            var dateStart = (_settings.LastExport == DateTime.MinValue ? DateTime.Today.AddYears(-2) : _settings.LastExport);
            // The end is now, so sales from the last export onward can appear in two exports.
            var transactions = Transaction.FindByDate(dateStart, DateTime.Now, TransactionType.Sales, null);
            Log($"Found {transactions.Count} transactions. LastExport: {_settings.LastExport:G}. Search since: {dateStart:G}");
            return transactions;
        }

        private MemoryStream ExportCustomers()
        {
            var stream = new MemoryStream();
            var export = new ProbanceExportCustomer(_db, GetCustomersToExport(), _settings);
            export.GenerateFile(stream);
            return stream;
        }

        public IReadOnlyList<Customer> GetCustomersToExport()
        {
            // The first export sends every customer; later ones only those modified since the last
            // export.
            var customers = _settings.LastExport == DateTime.MinValue ? _db.Customers.Find() : _db.Customers.FindModifiedSince(_settings.LastExport.ToUniversalTime());
            Log($"Found {customers.Count} customers. LastExport: {_settings.LastExport:G}");
            return customers;
        }

        public List<InternetOrder> GetCartsToExport()
        {
            // On the first export carts reach back 30 days; later runs start at the last export.
            var t = (_settings.LastExport == DateTime.MinValue ? DateTime.Today.AddDays(-30) : _settings.LastExport);
            var carts = InternetOrder.FindNonEmptyModifiedSince(t);
            Log($"Found {carts.Count} carts. LastExport: {_settings.LastExport:G}. Search since: {t:G}");
            return carts;
        }

        private string GetFileName(string objectType)
        {
            // Date-only name, for example customer_20240305.csv; two runs on one day give the same
            // names.
            return objectType + "_" + ProbanceUtil.FormatDateFilename(DateTime.Now) + ".csv";
        }
    }
}
