using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// The site an entitlement token grants access to (claim <c>site</c>).
/// </summary>
public class SiteInfo
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("description")]
    public string Description { get; set; }

    [JsonPropertyName("gateways")]
    public List<GatewayInfo> Gateways { get; set; } = new List<GatewayInfo>();

    [JsonPropertyName("connectionBrokers")]
    public List<ConnectionBrokerInfo> ConnectionBrokers { get; set; } = new List<ConnectionBrokerInfo>();

    [JsonPropertyName("routes")]
    public List<string> Routes { get; set; }

    [JsonPropertyName("excludedRoutes")]
    public List<string> ExcludedRoutes { get; set; }

    [JsonPropertyName("entitlementBasedRouting")]
    public bool EntitlementBasedRouting { get; set; }

    [JsonPropertyName("spaKey")]
    public string SpaKey { get; set; }

    [JsonPropertyName("spaKeyName")]
    public string SpaKeyName { get; set; }
}
