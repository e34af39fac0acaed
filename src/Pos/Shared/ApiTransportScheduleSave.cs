/*
 * Admin JSON endpoint that replaces the stored transport schedules with the list posted in the
 * request body. It reads the whole body and deserializes it with Util.JsonSettingsNoDefault. It
 * gives each schedule with id 0 a new id, normalizes every schedule, stores the full list as JSON
 * under the TransportSchedule setting and returns that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Oblelor.Api;
using Newtonsoft.Json;
using Pos.Shared;

namespace Pos.Shared
{
    public class ApiTransportScheduleSave : ApiBaseJson
    {
        public override string HandlerPath
        {
            get {return "admin/api/transport-schedule/save"; }
        }
        
        public override object _ProcessRequest(HttpContext context)
        {
            if (context.Request.HttpMethod == "POST")
            {
                string json;
                using (var sr = new System.IO.StreamReader(context.Request.InputStream))
                {
                    json = sr.ReadToEnd();
                }
                var schedules = JsonConvert.DeserializeObject<List<TransportSchedule>>(json, Util.JsonSettingsNoDefault);
                foreach (var schedule in schedules)
                {
                    if (schedule.Id == 0)
                    {
                        // Max is recomputed on each pass and includes ids just given, so with ids
                        // 0, 3, 0 the first becomes 4 and the last 5.
                        schedule.Id = schedules.Max(t => t.Id) + 1;
                    }
                    schedule.Normalized();
                }
                Settings.Update("TransportSchedule", JsonConvert.SerializeObject(schedules));
                return schedules;
            }
            // Any other HTTP method throws before anything is read or saved.
            throw new Exception("Only POST request");
        }

        public ApiTransportScheduleSave() : base(true)
        {
        }
    }
}
