using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    public class OneOfActionContract : RemedyContract
    {
        /// <summary>
        /// display-message, otp-authentication, password-authentication or reason.
        /// </summary>
        [JsonPropertyName("type")]
        public string Type { get; set; }
    }
}
