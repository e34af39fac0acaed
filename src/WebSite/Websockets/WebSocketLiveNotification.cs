using System.Collections.Concurrent;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pos.Shared;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace WebSite.Websockets {
    public class WebSocketLiveNotification : WebSocketBehavior {

        public class SubscribeEvent {
            public Pos.Shared.ObjectType ObjectType;
            public HashSet<int> FilterIdStores;
            public HashSet<string> FiltersGeneric;
        }
        public const         string  Path      = "/live";

        public const string Subscribe = "Subscribe";
        public HashSet<string> SubscribedEvents = new HashSet<string>();
        protected override void OnMessage(MessageEventArgs e) {
            if (e.IsText) {
                var json = JToken.Parse(e.Data);

                // Each text message must be JSON; a "Subscribe" field adds its text to this
                // session's set, and parse errors are not caught here.
                if (json[Subscribe] != null) {
                    var message = json.Value<string>(Subscribe);
                    SubscribedEvents.Add(message);
                }
            }
        }
    }
}
