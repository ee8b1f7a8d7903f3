using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    /// <summary>
    /// A remedy of a client app ("app-update" notification).
    /// </summary>
    public class AppRemedyContract
    {
        /// <summary>
        /// DisplayMessage, OtpAuthentication, PasswordAuthentication or Reason.
        /// </summary>
        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("active")]
        public bool Active { get; set; }

        [JsonPropertyName("groupId")]
        public string GroupId { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; }

        [JsonPropertyName("actionIdentifier")]
        public string ActionIdentifier { get; set; }

        [JsonPropertyName("claimSuffix")]
        public string ClaimSuffix { get; set; }

        [JsonPropertyName("providerId")]
        public string ProviderId { get; set; }
    }
}
