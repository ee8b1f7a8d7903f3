using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Tokens.Contracts;

/// <summary>
/// Parameters of the gateway "login" and "update-tokens" requests: the raw tokens.
/// </summary>
public class AuthTokenContract : IGatewayContract
{
    [JsonPropertyName("claimsToken")]
    public string ClaimsToken { get; set; }

    [JsonPropertyName("untrustedClaimsToken")]
    public string UntrustedClaimsToken { get; set; }

    [JsonPropertyName("entitlementToken")]
    public string EntitlementToken { get; set; }

    [JsonPropertyName("version")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Version { get; set; }
}
