using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// A pending user action (remedy, renewal, message) in <see cref="SetModelContract"/>; answered by id.
    /// </summary>
    public class UserActionContract
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        /// <summary>
        /// The action's type, e.g. mfaCode, mfaPush, reason, renewSaml, messageOfTheDay.
        /// </summary>
        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("message")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Message { get; set; }

        [JsonPropertyName("source")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Source { get; set; }

        [JsonPropertyName("groupIds")]
        public List<string> GroupIds { get; set; }

        [JsonPropertyName("processing")]
        public bool Processing { get; set; }

        [JsonPropertyName("initializing")]
        public bool Initializing { get; set; }

        [JsonPropertyName("showSuccessfulCheck")]
        public bool ShowSuccessfulCheck { get; set; }

        [JsonPropertyName("showFullscreen")]
        public bool ShowFullscreen { get; set; }

        [JsonPropertyName("notSupported")]
        public bool NotSupported { get; set; }

        [JsonPropertyName("dismissable")]
        public bool Dismissable { get; set; }

        [JsonPropertyName("prioritized")]
        public bool Prioritized { get; set; }

        [JsonPropertyName("errorMessage")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string ErrorMessage { get; set; }

        [JsonPropertyName("otp")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public OtpContract Otp { get; set; }
    }
}
