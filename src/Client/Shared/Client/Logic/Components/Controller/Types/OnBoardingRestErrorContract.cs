using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// Body of the controller's 412 answer to an authentication: on-boarding needs a second factor (or failed).
    /// </summary>
    public class OnBoardingRestErrorContract
    {
        [JsonPropertyName("message")]
        public string Message { get; set; }

        [JsonPropertyName("otpRequired")]
        public bool OtpRequired { get; set; }

        [JsonPropertyName("otpMessage")]
        public string OtpMessage { get; set; }

        [JsonPropertyName("username")]
        public string Username { get; set; }
    }
}
