using System.Text.Json.Serialization;

namespace Shared.Client.App.Interfaces
{
    /// <summary>
    /// Timeouts of the client logic, part of the settings.
    /// </summary>
    public class TimeoutSettings
    {
        /// <summary>Connect timeout towards the controller, in seconds.</summary>
        [JsonPropertyName("ConnectionTimeout")]
        public int ConnectionTimeout { get; set; }

        /// <summary>Pause between two runs of the business logic loop, in milliseconds.</summary>
        [JsonPropertyName("LogicTimeout")]
        public int LogicTimeout { get; set; }

        /// <summary>How long after logging in (or resuming) the status stays "connecting" while not all sites are connected, in seconds.</summary>
        [JsonPropertyName("ConnectingStatusTimeout")]
        public int ConnectingStatusTimeout { get; set; }
    }
}
