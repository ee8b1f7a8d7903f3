using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// The claims-token payload fields the client uses.
/// </summary>
public class ClaimsTokenInfo
{
    [JsonPropertyName("jti")]
    public string TokenId { get; set; }

    [JsonPropertyName("username")]
    public string Username { get; set; }

    [JsonPropertyName("dn")]
    public string DistinguishedName { get; set; }

    public override string ToString()
    {
        return $"TokenId: {TokenId}, Username: {Username}, DistinguishedName: {DistinguishedName}";
    }
}
