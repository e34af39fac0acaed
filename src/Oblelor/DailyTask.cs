/*
 * Keeps a single scheduler item that recurs daily at 01:00. Register binds the callback and adds a
 * first run if none exists, and each firing of the callback adds the next one.
 */
using System;
using Oblelor.Management;
using Oblelor.Modules;

namespace Oblelor
{
    public class DailyTask : IOblelorModule
    {
        public const string SchedulerItemName = "DailyTask";
        private readonly Scheduler _scheduler;

        public DailyTask(IDatabase db)
        {
            _scheduler = db.Scheduler;
        }

        void EnsureThereIsADailyTaskExist()
        {
            if (!_scheduler.IsExist(SchedulerItemName)) AddDailyTaskInScheduler();
        }

        void Callback(ScheduleItem obj)
        {
            AddDailyTaskInScheduler();
        }

        void AddDailyTaskInScheduler()
        {
            _scheduler.AddWorkItem(new ScheduleItem(CalculateNextDailyRun(), SchedulerItemName));
        }

        /// <summary>
        /// Today at 01:00, or tomorrow if that time has passed; e.g. at 14:00 it returns tomorrow
        /// 01:00, at 00:30 today 01:00.
        /// </summary>
        public DateTime CalculateNextDailyRun()
        {
            var r = DateTime.Today.Add(TimeSpan.FromHours(1));
            if(r < DateTime.Now) r = r.AddDays(1);
            return r;
        }

        #region IOblelorModule Implementation
        public void Dispose()
        {
        }

        public void Register()
        {
            _scheduler.Register(SchedulerItemName, Callback);
            EnsureThereIsADailyTaskExist();
        }
        #endregion
    }
}
