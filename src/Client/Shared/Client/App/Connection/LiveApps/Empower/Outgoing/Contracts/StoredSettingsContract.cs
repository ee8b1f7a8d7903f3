using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// Stored settings for the UI to keep; given back in ready(autoLogin, storedSettingsBlob).
    /// </summary>
    public class StoredSettingsContract
    {
        [JsonPropertyName("storedSettingsBlob")]
        public string StoredSettingsBlob { get; set; }
    }
}
