using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// Status of one site as reported by the VPN driver.
/// </summary>
public class SiteStatus
{
    public string GatewayName { get; set; }

    public string NatMode { get; set; }

    public SiteState SiteState { get; set; }

    public VpnErrorCode VpnErrorCode { get; set; }

    public string Status { get; set; }

    public string Host { get; set; }

    public string Ip { get; set; }

    public override string ToString()
    {
        return $"[SiteStatus: State {SiteState}, Gateway '{GatewayName}', NatMode '{NatMode}', Error {VpnErrorCode}]";
    }
}
