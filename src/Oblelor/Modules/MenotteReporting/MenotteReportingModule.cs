using Oblelor.Management;
using System;
using System.IO;

namespace Oblelor.Modules.MenotteReporting
{
    /// <summary>
    /// Weekly export that builds the staff and sales CSV files and uploads them. Register must be
    /// called to hook settings changes and the scheduler; Dispose only unhooks the settings event.
    /// </summary>
    public class MenotteReportingModule : IOblelorModule, IDisposable
    {
        /// <summary>
        /// This value must be the same as in the Shedule Items in Settings file (Oblelor.Management.Scheduler)
        /// </summary>
        public const string SchedulerItemName = "MenotteReportingModule";
        private readonly IDatabase _dbDatabase;
        public readonly MenotteReportingSettings Settings;
        public Oblelor.IO.IUploadStream Uploader { get; set; }
        public ILogDebug Logger { get; set; }

        public MenotteReportingModule(IDatabase dbDatabase)
        {
            _dbDatabase = dbDatabase;
            Settings = new MenotteReportingSettings(dbDatabase.Settings);

            Uploader = new Oblelor.IO.Ftp(Settings.Ftp);
            Logger = new LogToFile(SchedulerItemName);
        }

        private void _settings_OnChanged()
        {
            UpdateScheduler();
        }

        public void Dispose()
        {
            Settings.OnChanged -= _settings_OnChanged;
        }

        public void Register()
        {
            Settings.OnChanged += _settings_OnChanged;
            // The scheduler only knows the item by this name, so it must match the scheduled
            // entries in settings.
            _dbDatabase.Scheduler.Register(SchedulerItemName, (ScheduleItem obj) => Run());
            UpdateScheduler();
        }

        /// <summary>
        /// Must always reset the last run, even on error and reschedule next time if the operation is due.  If we left the last run to it's previous value,
        /// this would cause a loop between every startup of the app. Upon error, next check will be occuring in 24 hours.
        /// </summary>
        public void Run()
        {
            // The employee file is uploaded before the transaction file, so a failure in the
            // second still leaves the first on the server.
            try
            {
                if (Settings.IsEnable)
                {
                    GenerateEmployeeFileAndUpload();
                    GenerateTransactionFileAndUpload();
                }
            }
            catch (Exception ex)
            {
                ExceptionLog.Log("Error while generating files", ex);
                // Rethrown after logging, but the finally block still records the run and
                // reschedules.
                throw;
            }
            finally
            {
                // LastRun is set even on failure or when disabled, so the next time is computed
                // from the weekly rule instead of retrying at every startup.
                SetLastRun();
                UpdateScheduler();
            }
        }

        private void SetLastRun()
        {
            Settings.LastRun = DateTime.Now;
            Settings.Save();
        }

        private void GenerateEmployeeFileAndUpload()
        {
            MemoryStream streamEmployeeFile = new MemoryStream();
            var employeeReport = new EmployeeReport(_dbDatabase.Employees);
            employeeReport.GenerateFile(streamEmployeeFile);
            // The writer leaves the stream at its end; rewinding makes the logged length and the
            // upload start from the first byte.
            streamEmployeeFile.Position = 0;
            Logger.Log(new { EmployeeFileLength = streamEmployeeFile.Length });
            Uploader.Upload(streamEmployeeFile, "salesrep.csv");
        }

        private void GenerateTransactionFileAndUpload()
        {
            MemoryStream streamFile = new MemoryStream();
            var report = new TransactionReport(_dbDatabase.Employees);
            report.GenerateFile(streamFile, GetTransactions());
            streamFile.Position = 0;
            Logger.Log(new { TransactionFileLength = streamFile.Length });
            Uploader.Upload(streamFile, "transaction.csv");
        }

        private System.Collections.Generic.List<Pos.Shared.Transaction> GetTransactions()
        {
            var dateFrom = DateTransactionFrom;
            // Seven days from the start Sunday gives one full week, ending at the previous Sunday.
            var dateTo = dateFrom.AddDays(7);
            return Pos.Shared.Transaction.FindByDate(dateFrom, dateTo, Pos.Shared.TransactionType.Sales);
        }

        /// <summary>
        /// From last sunday to the sunday before that
        /// </summary>
        public DateTime DateTransactionFrom => PreviousSunday().AddDays(-7);

        public DateTime GetNextRunTime()
        {
            // MinValue means never run, so the first run is scheduled immediately.
            if (Settings.LastRun == DateTime.MinValue)
            {
                return DateTime.Now; // For the first run
            }

            return NextWeek;
        }

        /// <summary>
        /// Generates On Sunday
        /// </summary>
        public DateTime NextWeek => NextSunday().AddHours(1); //Run at 1:00 am

        static DateTime PreviousSunday() => NextSunday().AddDays(-7);
        static DateTime NextSunday() => UtilDate.GetNextRoundedTo(DayOfWeek.Sunday);

        public void UpdateScheduler()
        {
            var scheduler = _dbDatabase.Scheduler;
            // Disabling removes any pending item so nothing runs until re-enabled.
            if (!Settings.IsEnable)
            {
                scheduler.DeleteAll(SchedulerItemName);
                return;
            }
            var currentItem = scheduler.GetNext(SchedulerItemName);
            var runTime = GetNextRunTime();
            // Only replaces the pending item when it is missing or earlier than the computed time;
            // an item already at or after that time is kept.
            if (currentItem == null || runTime > currentItem.Date)
            {
                scheduler.DeleteAll(SchedulerItemName);
                scheduler.AddWorkItem(new ScheduleItem(runTime, SchedulerItemName, null));
                Logger.Log(new { NextRun = runTime });
            }
        }
    }
}
