using Oblelor.Management;
using Pos.Shared;
using System;

namespace Oblelor.Modules.Probance
{
    /// <summary>
    /// Keeps one daily and one hourly export queued in the scheduler; each callback queues the next
    /// run.
    /// </summary>
    public class ProbanceScheduling
    {
        public ProbanceScheduling(Scheduler scheduler, ISettings settings)
        {
            _scheduler = scheduler;
            _probanceSettings = new ProbanceSettings(settings);

            RegisterDailyTask();
            RegisterHourlyTask();
        }

        private void RegisterDailyTask()
        {
            _scheduler.Register(TaskNameDaily, CallbackDailyTask);
            // Registering only binds the callback; a work item is added only if none is stored, so
            // restarts do not duplicate runs.
            if (!_scheduler.IsExist(TaskNameDaily)) ScheduleDailyTask();
        }

        private void ScheduleDailyTask()
        {
            // Next run at the next whole-day boundary as computed by GetNextRoundedTo.
            var scheduleItem = new ScheduleItem(UtilDate.GetNextRoundedTo(TimeSpan.FromDays(1)), TaskNameDaily, null);
            _scheduler.AddWorkItem(scheduleItem);
        }

        private void CallbackDailyTask(ScheduleItem obj)
        {
            try
            {
                if (_probanceSettings.Enable)
                {
                    _probanceSettings.Log = true;
                    _probanceSettings.Lang = Settings.Current.LangDefault;
                    var task = new ProbanceDailyTask(GlobalDb.DefaultNotNull, _probanceSettings, new ProbanceFtp(_probanceSettings));
                    task.Run();
                    // Settings saved only after a successful run, so LastExport advances only then
                    // and a failure retries the same window.
                    _probanceSettings.Save();
                }
            }
            catch (Exception ex)
            {
                ExceptionLog.Log(TaskNameDaily, ex);
            }
            finally
            {
                // Rescheduled in finally so a failing export does not stop the daily chain.
                ScheduleDailyTask();
            }
        }

        private void RegisterHourlyTask()
        {
            _scheduler.Register(TaskNameHourly, CallbackHourlyTask);
            if (!_scheduler.IsExist(TaskNameHourly)) ScheduleHourlyTask();
        }

        private void ScheduleHourlyTask()
        {
            var scheduleItem = new ScheduleItem(UtilDate.GetNextRoundedTo(ProbanceHourlyTask.Timeframe), TaskNameHourly, null);
            _scheduler.AddWorkItem(scheduleItem);
        }

        private void CallbackHourlyTask(ScheduleItem obj)
        {
            // When disabled, the chain keeps running and only the work is skipped.
            try
            {
                if (_probanceSettings.Enable)
                {
                    _probanceSettings.Log = true;
                    _probanceSettings.Lang = Settings.Current.LangDefault;
                    var task = new ProbanceHourlyTask(GlobalDb.DefaultNotNull, _probanceSettings, new ProbanceFtp(_probanceSettings));
                    // An exception here is logged and the rescheduling below still runs in finally.
                    task.Run();
                    _probanceSettings.Save();
                }
            }
            catch (Exception ex)
            {
                ExceptionLog.Log(TaskNameHourly, ex);
            }
            finally
            {
                ScheduleHourlyTask();
            }
        }

        private const string TaskNameDaily = "ProbanceDailyTask";
        private const string TaskNameHourly = "ProbanceHourlyTask";
        private readonly Scheduler _scheduler;
        private readonly ProbanceSettings _probanceSettings;
    }
}
