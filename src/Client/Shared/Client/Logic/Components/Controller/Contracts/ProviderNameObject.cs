using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// An identity provider as described by the controller (GET providers).
    /// <see cref="Type"/> selects the provider model: "Credentials", "Certificate", "Saml" or "Oidc".
    /// </summary>
    public class ProviderNameObject
    {
        [JsonPropertyName("id")]
        public Guid Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("type")]
        public string Type { get; set; }

        /// <summary>SAML: the IdP URL the browser is sent to.</summary>
        [JsonPropertyName("redirectUrl")]
        public string RedirectUrl { get; set; }

        /// <summary>Certificate: preferred authentication certificates.</summary>
        [JsonPropertyName("certificatePriorities")]
        public List<CertificatePrioritiesContract> CertificatePriorities { get; set; }

        /// <summary>OIDC: issuer URL.</summary>
        [JsonPropertyName("issuer")]
        public string Issuer { get; set; }

        /// <summary>OIDC: client id registered at the issuer.</summary>
        [JsonPropertyName("clientId")]
        public string ClientId { get; set; }

        /// <summary>OIDC: space-separated scopes.</summary>
        [JsonPropertyName("scope")]
        public string Scope { get; set; }

        public override string ToString()
        {
            return $"[Provider: '{Name}' ({Type}) {Id}]";
        }
    }
}
