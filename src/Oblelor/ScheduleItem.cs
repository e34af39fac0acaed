using System;

namespace Oblelor
{
    /// <summary>
    /// A work item of the scheduler queue (queue table): the name of the registered callback that
    /// runs it, the local date it is due and its data.
    /// </summary>
    public class ScheduleItem
    {
        public long Id { get; set; }
        public DateTime Date { get; set; }
        public string Name { get; set; }
        public string Data { get; set; }

        public ScheduleItem()
        {
        }

        public ScheduleItem(DateTime date, string name, string data = null)
        {
            Date = date;
            Name = name;
            Data = data;
        }
    }
}
