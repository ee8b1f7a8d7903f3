using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// A link for the UI to open ("webLink", "samlLink").
    /// </summary>
    public class WeblinkContract
    {
        [JsonPropertyName("url")]
        public string Url { get; set; }
    }
}
