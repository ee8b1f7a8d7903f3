using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Vpn;

/// <summary>
/// UI/service-facing state of an entitled site.
/// </summary>
public class Site
{
    public Site(SiteInfo siteInfo)
    {
        Name = siteInfo.SiteId;
        Gateway = siteInfo.GatewayName;
    }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("description")]
    public string Description { get; set; }

    [JsonPropertyName("entitlementCount")]
    public int EntitlementCount { get; set; }

    [JsonPropertyName("connected")]
    public bool Connected { get; set; }

    [JsonPropertyName("unreachable")]
    public bool Unreachable { get; set; }

    [JsonPropertyName("gateway")]
    public string Gateway { get; set; }

    [JsonPropertyName("trafficMode")]
    public TrafficMode TrafficMode { get; set; }
}
