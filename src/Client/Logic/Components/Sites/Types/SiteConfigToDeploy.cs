using System.Collections.Generic;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// Converts the state of a deployed VPN site into the driver's site status.
/// </summary>
public static class SiteConfigToDeploy
{
    public static Dictionary<string, SiteStatus> ConvertToSiteStatus(string site, string gatewayId, string gatewayHost,
        string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode, string natMode)
    {
        var siteState = status switch
        {
            VpnSiteStatus.Up => SiteState.Up,
            VpnSiteStatus.Connected => SiteState.Connected,
            _ => SiteState.Disconnected
        };

        return new Dictionary<string, SiteStatus>
        {
            [site] = new SiteStatus
            {
                GatewayName = gatewayId,
                Host = gatewayHost,
                Ip = gatewayIp,
                NatMode = natMode,
                SiteState = siteState,
                Status = siteState.ToString().ToLowerInvariant(),
                VpnErrorCode = vpnErrorCode
            }
        };
    }
}
