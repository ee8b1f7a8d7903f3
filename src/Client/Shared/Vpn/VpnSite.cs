using System.Collections.Generic;
using System.Text.Json.Serialization;
using Shared.Client.Spa;

namespace Shared.Vpn
{
    /// <summary>
    /// A site of a VPN deployment.
    /// </summary>
    public class VpnSite
    {
        [JsonPropertyName("Name")]
        public string Name { get; set; }

        [JsonPropertyName("Ip4")]
        public string Ip4 { get; set; }

        [JsonPropertyName("Ip6")]
        public string Ip6 { get; set; }

        [JsonPropertyName("Routes")]
        public List<string> Routes { get; set; }

        [JsonPropertyName("Gateways")]
        public List<VpnGateway> Gateways { get; set; }

        [JsonPropertyName("ExcludedRoutes")]
        public List<string> ExcludedRoutes { get; set; }

        [JsonPropertyName("SpaConfigWithMode")]
        public SpaConfigWithMode SpaConfigWithMode { get; set; }

        [JsonPropertyName("EntitlementBasedRouting")]
        public bool EntitlementBasedRouting { get; set; }

        [JsonPropertyName("ConnectionBrokers")]
        public string ConnectionBrokers { get; set; }
    }
}
