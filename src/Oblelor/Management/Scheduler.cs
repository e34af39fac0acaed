using System;
using System.Collections.Generic;
using System.Threading;
using Oblelor.Database;

namespace Oblelor.Management
{
    /// <summary>
    /// Runs queued work items when their date comes. Items are kept in the database queue, so
    /// they survive a restart; each is run by the callback registered under its name, then
    /// removed from the queue.
    /// </summary>
    public class Scheduler
    {
        readonly IDatabaseScheduler _db;
        readonly Dictionary<string, Action<ScheduleItem>> _callbacks = new Dictionary<string, Action<ScheduleItem>>(StringComparer.OrdinalIgnoreCase);
        readonly object _runLock = new object();
        Timer _timer;

        /// <summary>
        /// Time between two looks at the queue.
        /// </summary>
        public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(10);

        public Scheduler(IDatabaseScheduler db)
        {
            _db = db;
        }

        /// <summary>
        /// Sets the callback that runs the items of this name (replaces a previous one).
        /// </summary>
        public void Register(string schedulerItemName, Action<ScheduleItem> callback)
        {
            lock (_callbacks)
            {
                _callbacks[schedulerItemName] = callback;
            }
        }

        public void AddWorkItem(ScheduleItem scheduleItem)
        {
            _db.Add(scheduleItem);
        }

        public bool IsExist(string schedulerItemName) => _db.IsExist(schedulerItemName);

        /// <summary>
        /// The earliest queued item of the name, or null.
        /// </summary>
        public ScheduleItem GetNext(string schedulerItemName) => _db.GetNext(schedulerItemName);

        /// <summary>
        /// Removes every queued item of the name.
        /// </summary>
        public void DeleteAll(string schedulerItemName) => _db.Delete(schedulerItemName);

        public void Start()
        {
            lock (_runLock)
            {
                if (_timer != null) return;
                _timer = new Timer(_ => RunDueItems(), null, TimeSpan.Zero, Interval);
            }
        }

        public void Stop()
        {
            lock (_runLock)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        /// <summary>
        /// Runs, oldest first, every item due now whose name has a callback; each run item is
        /// removed even when its callback fails (the failure is logged). Items without a callback
        /// stay queued. Overlapping ticks are skipped.
        /// </summary>
        public void RunDueItems()
        {
            if (!Monitor.TryEnter(_runLock)) return;
            try
            {
                List<ScheduleItem> items;
                try
                {
                    items = _db.FindUtil(DateTime.Now);
                }
                catch (Exception e)
                {
                    ExceptionLog.Log("Scheduler: cannot read the queue", e);
                    return;
                }

                foreach (var item in items)
                {
                    Action<ScheduleItem> callback;
                    lock (_callbacks)
                    {
                        _callbacks.TryGetValue(item.Name ?? string.Empty, out callback);
                    }
                    if (callback == null) continue;

                    try
                    {
                        callback(item);
                    }
                    catch (Exception e)
                    {
                        ExceptionLog.Log("Scheduler: the item " + item.Name + " #" + item.Id + " failed", e);
                    }
                    finally
                    {
                        try
                        {
                            _db.Delete(item.Id);
                        }
                        catch (Exception e)
                        {
                            ExceptionLog.Log("Scheduler: cannot remove the item " + item.Name + " #" + item.Id, e);
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(_runLock);
            }
        }
    }
}
