namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// Identity of a site and the gateway currently used for it.
/// </summary>
public class SiteInfo
{
    public SiteInfo(string siteId)
    {
        SiteId = siteId;
    }

    public string SiteId { get; }

    public string GatewayName { get; set; }
}
