using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// Entitlement-token payload fields about the token itself and the tunnel addresses allocated for it.
/// </summary>
public class EntitlementTokenInfo
{
    [JsonPropertyName("jti")]
    public string TokenId { get; set; }

    [JsonPropertyName("allocatedIpv4")]
    public string AllocatedIpv4 { get; set; }

    [JsonPropertyName("allocatedIpv6")]
    public string AllocatedIpv6 { get; set; }
}
