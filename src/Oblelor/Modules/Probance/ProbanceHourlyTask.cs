using System;
using System.Collections.Generic;
using Oblelor.IO;
using Pos.Shared;

namespace Oblelor.Modules.Probance
{
    /// <summary>
    /// Hourly export of carts and sales from the last hour, uploaded under hour-stamped file names.
    /// </summary>
    public class ProbanceHourlyTask : ProbanceTaskBase
    {
        /// <summary>
        /// Also sets the hourly schedule rounding, so changing it changes both the window and the
        /// run times.
        /// </summary>
        public static TimeSpan Timeframe = TimeSpan.FromHours(1);

        public ProbanceHourlyTask(IDatabase db, ProbanceSettings settings, IUploadStream uploadStream) : base(db, settings, uploadStream)
        {
        }

        public ProbanceTaskResult Run()
        {
            try
            {
                var result = new ProbanceTaskResult();

                Log("Generating carts...");
                result.Files.Add(UploadStream(ExportCarts(GetCartsToExport()), GetFileName("panier")));

                Log("Generating transactions...");
                result.Files.Add(UploadStream(ExportTransactions(GetTransactionsToExport()), GetFileName("transaction")));

                // Updated only after both uploads succeed; the daily window does not read this
                // value.
                _settings.LastExportHourly = DateTime.UtcNow;
                return result;
            }
            catch (Exception ex)
            {
                Log("Error " + ex.Message);
                ExceptionLog.Log(TaskName, ex);
                throw;
            }
        }

        public List<InternetOrder> GetCartsToExport()
        {
            // Local time window; a late or missed run is not caught up, so rows outside the last
            // hour are skipped.
            var t = DateTime.Now.Subtract(Timeframe);
            return InternetOrder.FindNonEmptyModifiedSince(t);
        }

        private List<Transaction> GetTransactionsToExport()
        {
            return Transaction.FindByDate(DateTime.Now.Subtract(Timeframe), DateTime.Now, TransactionType.Sales, null);
        }

        private string GetFileName(string objectType)
        {
            // For example panier_20240305.rt140.csv for a run at 14:xx.
            return objectType + "_" + ProbanceUtil.FormatDateTimeFilename(DateTime.Now) + ".csv";
        }

        public override string TaskName => nameof(ProbanceHourlyTask);
    }
}
