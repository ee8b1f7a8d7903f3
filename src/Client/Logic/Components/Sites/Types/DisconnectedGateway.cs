namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// A gateway of a site that the VPN driver shall disconnect from.
/// </summary>
public class DisconnectedGateway
{
    public DisconnectedGateway(string siteName, string gatewayName)
    {
        SiteName = siteName;
        GatewayName = gatewayName;
    }

    public string SiteName { get; }

    public string GatewayName { get; }

    public override string ToString()
    {
        return $"[DisconnectedGateway: Site '{SiteName}', Gateway '{GatewayName}']";
    }
}
