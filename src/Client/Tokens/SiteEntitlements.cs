using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// The entitlements a user has on one site.
/// </summary>
public class SiteEntitlements
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("entitlements")]
    public List<Entitlement> Entitlements { get; set; } = new List<Entitlement>();

    public string ToEntitlementLogString()
    {
        return $"Site '{Name}': {string.Join(", ", Entitlements.Select(entitlement => $"{entitlement.Name} [{string.Join(", ", entitlement.PolicyNames)}]"))}";
    }
}
