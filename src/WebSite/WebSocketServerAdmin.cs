using System;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;


namespace WebSite {
    public class WebSocketServerAdmin : WebSocketBehavior {
        public static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings() {
                                                                                                     Formatting   = Formatting.None,
                                                                                                     NullValueHandling   = NullValueHandling.Ignore,
                                                                                                     DefaultValueHandling = DefaultValueHandling.Ignore,
                                                                                                 };
        
        public class WebsocketMessageGeneric:IWebSocketMessageType {
            public string Type           { get; set; }
            public string Identification;
            public string Message;
            public bool Error;
        }
        

        public const string Path = "/ws";

        protected override void OnMessage(MessageEventArgs e) {
            if (e.IsText) {
                // "ping" gets "pong" back on this session only, while "pingall" sends a message to
                // every client on this endpoint.
                if (e.Data == "ping") {
                    Send("pong");
                    return;
                }

                if (e.Data == "pingall") {
                    Broadcast("pongall", null);
                }
            }
        }

        public static void Broadcast(string type, string identification, string message = null, bool error = false) {
            var msg = new WebsocketMessageGeneric() {
                Type           = type,
                Identification = identification,
                Message        = message,
                Error          = error
            };
            Broadcast(msg);
        }

        public static void Broadcast(IWebSocketMessageType obj) {
            CommunicationServer.Current.Broadcast(CommunicationServer.Current.Gethost(Path), obj);
        }
    }
}
