using System;
using System.Text.Json.Serialization;

namespace Shared.Vpn
{
    /// <summary>
    /// A gateway of a deployed site.
    /// </summary>
    public class VpnGateway
    {
        [JsonPropertyName("Id")]
        public string Id { get; set; }

        [JsonPropertyName("Hostname")]
        public string Hostname { get; set; }

        [JsonPropertyName("Port")]
        public int Port { get; set; }

        [JsonPropertyName("Protocol")]
        public string Protocol { get; set; }

        [JsonPropertyName("Weight")]
        public int Weight { get; set; }

        [JsonIgnore]
        public DateTime DeadAt { get; set; }

        [JsonIgnore]
        public DateTime AppsHealthTime { get; set; }

        [JsonIgnore]
        public uint AppsTotal { get; set; }

        [JsonIgnore]
        public uint AppsUnhealthy { get; set; }
    }
}
