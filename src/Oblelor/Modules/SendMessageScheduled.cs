using Oblelor.Management;
using Newtonsoft.Json;
using Pos.Shared;

namespace Oblelor.Modules
{
    /// <summary>
    /// Scheduled item whose data is a JSON message to staff; saving it is what delivers it.
    /// </summary>
    public class SendMessageScheduled
    {
        public SendMessageScheduled(Scheduler scheduler)
        {
            scheduler.Register(SchedulerItemName, Callback);
        }

        private void Callback(ScheduleItem obj)
        {
            // Items without data are ignored rather than failing in deserialization.
            if (obj.Data == null) return;

            var message = JsonConvert.DeserializeObject<MessageEmployee>(obj.Data);
            message?.Save();
        }

        public const string SchedulerItemName = "SendMessage";
    }
}
