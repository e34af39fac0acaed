using System;
using System.Collections.Generic;
using System.Web;
using Oblelor.Api;
using Newtonsoft.Json;
using Pos;
using static WebSite.SendEmail;

namespace WebSite.Admin.Api
{
    public class AdminApiEmailLogs : ApiBaseJson
    {
        public override string HandlerPath => "admin/api/email/logs";

        public AdminApiEmailLogs() : base(true)
        {
        }

        /// <summary>
        /// Reads the email logs newest first, going back at most 7 days. Lines are reversed inside
        /// each file.
        /// </summary>
        public override object _ProcessRequest(HttpContext context)
        {
            var result = new List<EmailLog>();

            for (var day = 0; day < 7; day++)
            {
                var logFile = LogFile.GetLogFilename("emails", true, true, DateTime.Today.AddDays(-day));

                if (System.IO.File.Exists(logFile))
                {
                    List<EmailLog> logs = new List<EmailLog>();
                    foreach (var line in System.IO.File.ReadAllLines(logFile))
                    {
                        logs.Insert(0, JsonConvert.DeserializeObject<EmailLog>(line));
                    }

                    result.AddRange(logs);
                }
                // The check runs only after a whole day has been added, so the result can exceed
                // 10. For example, 8 entries and then 15 entries gives 23.
                if (result.Count > 10)
                    break;
            }

            return result;
        }
    }
}
