using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// A gateway of a site; <see cref="VpnProtocol"/> is "tls", "dtls" or "quic" in JSON.
/// </summary>
public class GatewayInfo
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("host")]
    public string Host { get; set; }

    [JsonPropertyName("vpnProtocol")]
    [JsonConverter(typeof(JsonStringEnumConverter<ConnectionHandshake>))]
    public ConnectionHandshake VpnProtocol { get; set; }

    [JsonPropertyName("weight")]
    public int Weight { get; set; }
}
