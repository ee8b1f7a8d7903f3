using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Vpn
{
    /// <summary>
    /// Sites and network settings deployed to a VPN device.
    /// </summary>
    public class VpnDeployment
    {
        [JsonPropertyName("Sites")]
        public List<VpnSite> Sites { get; set; }

        [JsonPropertyName("DnsServers")]
        public List<string> DnsServers { get; set; }

        [JsonPropertyName("SearchDomains")]
        public List<string> SearchDomains { get; set; }

        [JsonPropertyName("ProxyAutoConfigUrl")]
        public string ProxyAutoConfigUrl { get; set; }

        [JsonPropertyName("ProxyAutoConfigUrlPersist")]
        public bool ProxyAutoConfigUrlPersist { get; set; }
    }
}
