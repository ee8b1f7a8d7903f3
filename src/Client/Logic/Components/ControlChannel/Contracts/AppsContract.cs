using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    /// <summary>
    /// Client apps of a site keyed by entitlement name ("app-update" notification).
    /// </summary>
    public class AppsContract
    {
        [JsonPropertyName("apps")]
        public Dictionary<string, AppContract> Apps { get; set; }
    }
}
