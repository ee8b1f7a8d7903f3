using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Types
{
    /// <summary>
    /// An app shortcut shown by the UI; triggered with appTriggered(id).
    /// </summary>
    public class AppShortcut
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("description")]
        public string Description { get; set; }

        [JsonPropertyName("groupName")]
        public string GroupName { get; set; }

        [JsonPropertyName("url")]
        public string Url { get; set; }

        [JsonPropertyName("colorCode")]
        public int ColorCode { get; set; }

        [JsonPropertyName("siteName")]
        public string SiteName { get; set; }

        /// <summary>
        /// Whether the site of the app is connected.
        /// </summary>
        [JsonPropertyName("connected")]
        public bool Connected { get; set; }

        /// <summary>
        /// available, remedy or blocked.
        /// </summary>
        [JsonPropertyName("status")]
        public string Status { get; set; }

        [JsonPropertyName("blocked")]
        public bool Blocked { get; set; }

        [JsonPropertyName("blockedDescription")]
        public string[] BlockedDescription { get; set; }
    }
}
