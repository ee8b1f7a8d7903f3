using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// Controller answer to an OTP seed initialization. <see cref="Type"/> is "Secret", "RadiusChallenge", "Push", "Fido2",
    /// or anything else when the seed already exists.
    /// </summary>
    public class OtpInitializationResponseContract
    {
        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("secret")]
        public string Secret { get; set; }

        [JsonPropertyName("barcode")]
        public string Barcode { get; set; }

        [JsonPropertyName("otpAuthUrl")]
        public string OtpAuthUrl { get; set; }

        [JsonPropertyName("inputType")]
        public string InputType { get; set; }

        [JsonPropertyName("responseMessage")]
        public string ResponseMessage { get; set; }

        [JsonPropertyName("state")]
        public string State { get; set; }

        [JsonPropertyName("timeout")]
        public int Timeout { get; set; }

        [JsonPropertyName("sendPassword")]
        public bool SendPassword { get; set; }

        [JsonPropertyName("challenge")]
        public string Challenge { get; set; }

        [JsonPropertyName("isRegistrationFlow")]
        public bool IsRegistrationFlow { get; set; }
    }
}
