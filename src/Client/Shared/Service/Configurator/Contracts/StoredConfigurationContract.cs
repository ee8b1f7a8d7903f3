using System.Text.Json.Serialization;

namespace Shared.Service.Configurator.Contracts
{
    /// <summary>
    /// Current headless configuration ("get-config"); secrets are never returned.
    /// </summary>
    public class StoredConfigurationContract
    {
        [JsonPropertyName("profileLink")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string ProfileLink { get; set; }

        [JsonPropertyName("username")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Username { get; set; }

        [JsonPropertyName("authenticationCertificateName")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string AuthenticationCertificateName { get; set; }

        [JsonPropertyName("logLevel")]
        public string LogLevel { get; set; }
    }
}
