using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Proxy;

namespace Shared.Vpn
{
    /// <summary>
    /// A VPN device run inside the client process (e.g. the local proxy device).
    /// </summary>
    public interface IVpnDevice
    {
        event OnProxySiteStatusChangedDelegate OnSiteStatusChanged;

        event OnProxyControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;

        event OnProxyControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

        string Ip4 { get; }

        string Ip6 { get; }

        void Deploy(string deploymentJson, string p12, string ca);

        void SendToServer(VpnDriverControlChannelMessageContract contract);

        void Restart();

        void Logout(bool undeploy = true);
    }
}
