using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// A controller-signed entitlement token (JWT) for one site, and its parsed payload.
/// In JSON it is the raw token string.
/// </summary>
[JsonConverter(typeof(RawConverter))]
public class EntitlementToken
{
    public string Raw { get; set; }

    public EntitlementTokenInfo TokenInfo { get; set; }

    public SiteInfo SiteInfo { get; set; }

    public SiteEntitlements SiteEntitlements { get; set; }

    private sealed class RawConverter : JsonConverter<EntitlementToken>
    {
        public override EntitlementToken Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var token = reader.GetString();
            return string.IsNullOrEmpty(token) ? null : TokenParser.ParseEntitlementToken(token);
        }

        public override void Write(Utf8JsonWriter writer, EntitlementToken value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.Raw);
        }
    }
}
