using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// The controller-signed claims token (JWT) of a user session and its parsed payload.
/// In JSON it is the raw token string.
/// </summary>
[JsonConverter(typeof(RawConverter))]
public class ClaimsToken
{
    public string Token { get; set; }

    public ClaimsTokenInfo Info { get; set; }

    private sealed class RawConverter : JsonConverter<ClaimsToken>
    {
        public override ClaimsToken Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var token = reader.GetString();
            return string.IsNullOrEmpty(token) ? null : TokenParser.ParseClaimsToken(token);
        }

        public override void Write(Utf8JsonWriter writer, ClaimsToken value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.Token);
        }
    }
}
