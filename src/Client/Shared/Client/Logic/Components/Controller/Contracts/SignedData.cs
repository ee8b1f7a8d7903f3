using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Proof of possession of an authentication certificate: <see cref="Data"/> signed with the certificate's private key.
    /// All fields base64.
    /// </summary>
    public class SignedData
    {
        /// <summary>The certificate (DER).</summary>
        [JsonPropertyName("certificate")]
        public string Certificate { get; set; }

        [JsonPropertyName("data")]
        public string Data { get; set; }

        [JsonPropertyName("signature")]
        public string Signature { get; set; }
    }
}
