using System.Collections.Generic;
using System.Linq;
using WebSocketSharp.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WebSite.Counter {
    public class WebsocketCounter : WebSocketBehavior {
        public const string Path = "/counter";

        /// <summary>
        /// This is a list of counters the client is listening for
        /// </summary>
        public HashSet<string> countersSubscribed = new HashSet<string>();

        /// <summary>
        /// Binary frames are ignored. Repeating a subscription adds nothing to the set but still
        /// resends the values.
        /// </summary>
        protected override void OnMessage(WebSocketSharp.MessageEventArgs e) {
            if(e.IsText) {
                var json = JToken.Parse(e.Data);
                if(json["Subscribe"] != null) {
                    var type = json.Value<string>("Subscribe");
                    countersSubscribed.Add(type);

                    // Sends the current values right away for every counter of the requested type.
                    foreach(var counter in CounterBase.FindAll().Where(c => c.Type == type)) {
                        Send(JsonConvert.SerializeObject(new {
                            type,
                            value = counter.GetCurrentValue(),
                            historicalValue = counter.GetCurrentValue() + counter.HistoricalValue,
                        }));
                    }
                }
            }
        }
    }
}
