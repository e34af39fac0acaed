/*
 * Data contracts describing a server: when it came online, when it last sent and received a
 * message, and its connected clients with user name, IP, computer, connection start and version.
 * DataMember orders fix each member's position for serializers that use them; WhosOns takes order
 * 10, leaving 4 to 9 unassigned.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using System.Data.SqlClient;
using Pos.Shared;
using Newtonsoft.Json.Converters;
using System.Net.NetworkInformation;



namespace Pos.Shared
{
    [DataContract]
    public class ServerStatus
    {
        [DataMember(Order = 1)]
        public DateTime OnlineSince { get; set; }

        [DataMember(Order = 2)]
        public DateTime DateLastMessageSent { get; set; }

        [DataMember(Order = 3)]
        public DateTime DateLastMessageReceived { get; set; }

        [DataMember(Order = 10)]
        public List<WhosOn> WhosOns { get; set; }
    }

    [DataContract]
    public class WhosOn
    {
        [DataMember(Order = 1)]
        public string Username { get; set; }

        [DataMember(Order = 2)]
        public string Ip { get; set; }

        [DataMember(Order = 3)]
        public string Computer { get; set; }

        [DataMember(Order = 4)]
        public DateTime ConnectedSince { get; set; }

        [DataMember(Order = 5)]
        public string Version { get; set; }
    }
}
