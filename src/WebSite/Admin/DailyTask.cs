using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Web;
using Oblelor;
using Oblelor.Modules.MailChimp;
using Pos.Shared;
using WebSite.Api;

namespace WebSite.Admin
{
    /// <summary>
    /// Nightly upkeep; each step is timed, and the log is written as plain text in the response.
    /// </summary>
    public class DailyTask : ApiBaseText
    {
        public override string HandlerPath => "admin/dailytask.ashx";

        private readonly Stopwatch _sw = new Stopwatch();
        private readonly StringBuilder _sb = new StringBuilder();

        public DailyTask() : base(false)
        {
        }

        protected override void _ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/plain";

            _sw.Start();
            // AddToLog writes the time since the previous entry and then restarts the timer, so
            // each line shows how long the step before it took.
            AddToLog("Daily task for " + Settings.Current.Name);

            CreateReportSaveAndSendEmail(ReportType.Daily);
            AddToLog("Daily report");

            Db.EmployeeOnline.PunchOutEveryone();
            AddToLog("employee punch out report");

            SitemapGenerator.UpdateSiteMaps();
            AddToLog("site map");

            var toLog = RecalculateReservation();
            AddToLog("recalculate reservation");

            foreach (var s in toLog)
            {
                _sb.AppendLine("   " + s);
            }

            Promotion.DeletedExpiredPromotion();
            AddToLog("delete expired promotion report");

            var mailChimpSync = new MailChimpCustomerSync(Db);
            if (mailChimpSync.MailChimpSettings.IsMailChimpEnabled)
            {
                // A MailChimp failure is logged and does not stop the steps that follow.
                try
                {
                    var countUnsubscribed = mailChimpSync.SyncUnsubscribe();
                    AddToLog($"MailChimp unsubscribe: {countUnsubscribed}");
                }
                catch (Exception e)
                {
                    AddToLog("error in mail chimp sync " + e.Message);
                }
            }

            SaleStats.RecomputeToDate();
            AddToLog("sales stats recompute to date");

            MessageEmployee.DeleteOld();
            AddToLog("delete old employee messages");

            UpdateController.DeleteOld();
            AddToLog("delete old update entry");

            Product.CleanupInvalidData();
            AddToLog("cleanup product invalid data");

            InternetOrder.DeleteOldCart();
            AddToLog("delete old cart");

            AddToLog($"delete {WebSite.Gateway.DifferedPayment.DeleteOld()} old differed payement");

            context.Response.Write(_sb.ToString());
        }

        /// <summary>
        /// Rebuilds each product's reserved and in-process quantities per active store from the
        /// open reservations, and returns a line for each change.
        /// </summary>
        public static List<string> RecalculateReservation()
        {
            var db = GlobalDb.DefaultNotNull;            

            var toLog = new List<string>();
            var reservations = InternetOrder.FindReservations();
            var defaultStoreId = Settings.Current.IdStoreDefault;
            // Reservations with no store are counted against the default store.
            foreach (var internetOrder in reservations.Where(i => i.IdStore == 0))
                internetOrder.IdStore = defaultStoreId;

            foreach (var product in Product.FindAll())
            {
                bool updated = false;
                foreach (var store in db.Stores.ActiveStores)
                {
                    var lines = reservations
                        .Where(i => i.IdStore == store.Id)
                        .SelectMany(i => i.Lines.Where(l => l.IdProduct == product.Id))
                        .ToArray();
                    // When no reservation line exists, the stored quantities are set back to zero.
                    if (lines.Length == 0)
                    {
                        var inventory = product.GetInventoryForStore(store.Id);
                        if (inventory != null)
                        {
                            if (inventory.QtyReserved != 0)
                            {
                                toLog.Add($"Produit {product} Inventaire {store} QtyReserved changé de {inventory.QtyReserved} à 0");
                                inventory.QtyReserved = 0;
                                updated = true;
                            }
                            if (inventory.QtyInProcess != 0)
                            {
                                toLog.Add($"Produit {product} Inventaire {store} QtyInProcess changé de {inventory.QtyInProcess} à 0");
                                inventory.QtyInProcess = 0;
                                updated = true;
                            }
                        }
                        continue;
                    }
                    
                    // In process counts all reserved lines, never below zero; reserved counts only
                    // lines marked Reserved.
                    var qtyInProcess =  Math.Max(0, lines.Sum(l => l.Quantity));
                    var qtyReserved = lines.Where(l => l.Reserved).Sum(l => l.Quantity);
                    
                    var inventoryToUpdate = product.GetInventoryForStore(store.Id);
                    if (inventoryToUpdate.QtyInProcess != qtyInProcess)
                    {
                        toLog.Add($"Produit {product} Inventaire {store} QtyInProcess changé de {inventoryToUpdate.QtyInProcess} à {qtyInProcess}");
                        inventoryToUpdate.QtyInProcess = qtyInProcess;
                        updated = true;
                    }
                    if (inventoryToUpdate.QtyReserved != qtyReserved)
                    {
                        toLog.Add($"Produit {product} Inventaire {store} QtyReserved changé de {inventoryToUpdate.QtyReserved} à {qtyReserved}");
                        inventoryToUpdate.QtyReserved = qtyReserved;
                        updated = true;
                    }
                }
                // A product is saved only when at least one of its quantities changed.
                if (updated)
                    product.Save();
            }

            return toLog;
        }
        
        private void AddToLog(string text)
        {
            _sb.AppendLine($"{_sw.Elapsed.TotalSeconds:N2}  {text}");
            _sw.Restart();
        }

        private static void CreateReportSaveAndSendEmail(ReportType type)
        {
            try
            {
                var report = Report.Get(DateTime.Today, type, ReportScope.All);
                // A ComputedVersion of -1 makes the saved report count as not computed.
                report.ComputedVersion = -1;
                report.Save();

                HttpContext.Current.Response.Write("Report " + type + " completed");
            }
            catch (Exception ex)
            {
                ExceptionLog.Log("DailyTask report " + type, ex);
            }
        }
    }
}
