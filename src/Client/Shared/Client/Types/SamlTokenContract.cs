using System.Text.Json.Serialization;

namespace Shared.Client.Types
{
    /// <summary>
    ///     SAML response posted back by the identity provider to the local SAML service.
    /// </summary>
    public class SamlTokenContract
    {
        [JsonPropertyName("SAMLResponse")]
        public string SAMLResponse { get; set; }
    }
}
