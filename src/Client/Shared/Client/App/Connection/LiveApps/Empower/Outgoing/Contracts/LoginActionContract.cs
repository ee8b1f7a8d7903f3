using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    /// <summary>
    /// The pending login action in <see cref="SetModelContract"/>.
    /// </summary>
    public class LoginActionContract
    {
        /// <summary>
        /// credentials, certificate, external or onBoardingOtp.
        /// </summary>
        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("authenticating")]
        public bool Authenticating { get; set; }

        [JsonPropertyName("autoLoginOngoing")]
        public bool AutoLoginOngoing { get; set; }

        [JsonPropertyName("rememberMe")]
        public bool RememberMe { get; set; }

        [JsonPropertyName("errorMessage")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string ErrorMessage { get; set; }

        [JsonPropertyName("username")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Username { get; set; }

        [JsonPropertyName("provider")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Provider { get; set; }

        [JsonPropertyName("loginInProgress")]
        public bool LoginInProgress { get; set; }

        [JsonPropertyName("certificates")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<CertificateContract> Certificates { get; set; }

        [JsonPropertyName("selectedCertificate")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string SelectedCertificate { get; set; }

        [JsonPropertyName("showPinUi")]
        public bool ShowPinUi { get; set; }

        [JsonPropertyName("otp")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public OtpContract Otp { get; set; }
    }

    public class CertificateContract
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// MFA details of an on-boarding login or an MFA user action.
    /// </summary>
    public class OtpContract
    {
        [JsonPropertyName("inputType")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string InputType { get; set; }

        [JsonPropertyName("secret")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Secret { get; set; }

        [JsonPropertyName("barcode")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Barcode { get; set; }

        [JsonPropertyName("otpUrl")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string OtpUrl { get; set; }

        [JsonPropertyName("push")]
        public bool Push { get; set; }

        [JsonPropertyName("fido2")]
        public bool Fido2 { get; set; }

        [JsonPropertyName("fido2PinRequired")]
        public bool Fido2PinRequired { get; set; }

        [JsonPropertyName("timeout")]
        public int Timeout { get; set; }

        [JsonPropertyName("extraErrorMessage")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string ExtraErrorMessage { get; set; }
    }
}
