namespace Shared.Client.Logic.Components.Gateway.Types
{
    /// <summary>
    /// A gateway of a site as deployed to the VPN driver.
    /// </summary>
    public class Gateway
    {
        public Gateway(string name, string host, string vpnProtocol, int weight)
        {
            Name = name;
            Host = host;
            VpnProtocol = vpnProtocol;
            Weight = weight;
        }

        public string Name { get; }

        public string Host { get; }

        /// <summary>
        /// "tls", "dtls" or "quic".
        /// </summary>
        public string VpnProtocol { get; }

        public int Weight { get; }
    }
}
