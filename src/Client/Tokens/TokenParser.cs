using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.Tokens;

/// <summary>
/// Reads the controller's tokens and writes the client's device-claims token. All tokens are compact JWTs
/// (<c>base64url(header).base64url(payload).base64url(signature)</c>). The client does not verify the controller's
/// signature (the gateway does); it only reads the payload. A header <c>"zip": "DEF"</c> means the payload bytes are
/// raw-DEFLATE compressed before base64url encoding.
/// Payload claims:
/// <list type="bullet">
/// <item>claims token: <c>jti</c>, <c>username</c>, <c>dn</c> (distinguished name).</item>
/// <item>entitlement token: <c>jti</c>, <c>allocatedIpv4</c>, <c>allocatedIpv6</c>, <c>site</c> (SiteInfo), <c>entitlements</c> (Entitlement[]).</item>
/// <item>device-claims token (unsigned, <c>alg: none</c>): <c>iat</c> plus the device claims.</item>
/// </list>
/// </summary>
public static class TokenParser
{
    private const string ZipHeader = "zip";

    public static ClaimsToken ParseClaimsToken(string token)
    {
        try
        {
            return new ClaimsToken
            {
                Token = token,
                Info = ReadPayload(token).Deserialize<ClaimsTokenInfo>()
            };
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidDataException)
        {
            throw new InvalidClaimsTokenException($"Claims token cannot be parsed: {e.Message}");
        }
    }

    public static EntitlementToken ParseEntitlementToken(string token)
    {
        try
        {
            var payload = ReadPayload(token);
            var siteInfo = payload["site"].Deserialize<SiteInfo>() ?? throw new FormatException("Entitlement token has no site.");
            return new EntitlementToken
            {
                Raw = token,
                TokenInfo = payload.Deserialize<EntitlementTokenInfo>(),
                SiteInfo = siteInfo,
                SiteEntitlements = new SiteEntitlements
                {
                    Name = siteInfo.Name,
                    Entitlements = payload["entitlements"].Deserialize<List<Entitlement>>() ?? new List<Entitlement>()
                }
            };
        }
        catch (Exception e) when (e is JsonException or InvalidDataException)
        {
            throw new FormatException($"Entitlement token cannot be parsed: {e.Message}", e);
        }
    }

    /// <summary>
    /// The device claims as an unsigned JWT ("untrusted claims token"); null when there are none.
    /// </summary>
    public static string CreateDeviceClaimsToken(DeviceClaimsToken deviceClaimsToken)
    {
        if (deviceClaimsToken == null)
        {
            return null;
        }

        var payload = JsonSerializer.SerializeToNode(deviceClaimsToken.Claims) as JsonObject ?? new JsonObject();
        payload["iat"] = deviceClaimsToken.IssuedAt.ToUnixTimeSeconds();
        var header = new JsonObject { ["alg"] = "none", ["typ"] = "JWT" };
        return Base64UrlEncode(Encoding.UTF8.GetBytes(header.ToJsonString())) + "." + Base64UrlEncode(Encoding.UTF8.GetBytes(payload.ToJsonString())) + ".";
    }

    private static JsonObject ReadPayload(string token)
    {
        var parts = token?.Split('.') ?? throw new FormatException("Token is missing.");
        if (parts.Length != 3)
        {
            throw new FormatException("Token is not a compact JWT.");
        }

        var header = JsonNode.Parse(Base64UrlDecode(parts[0])) as JsonObject ?? throw new FormatException("Token header is not a JSON object.");
        var payloadBytes = Base64UrlDecode(parts[1]);
        if (header[ZipHeader]?.GetValue<string>() == nameof(Zip.DEF))
        {
            payloadBytes = Inflate(payloadBytes);
        }

        return JsonNode.Parse(payloadBytes) as JsonObject ?? throw new FormatException("Token payload is not a JSON object.");
    }

    private static byte[] Inflate(byte[] compressed)
    {
        using var input = new MemoryStream(compressed);
        using var deflate = new DeflateStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        deflate.CopyTo(output);
        return output.ToArray();
    }

    private static string Base64UrlEncode(byte[] bytes)
    {
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static byte[] Base64UrlDecode(string text)
    {
        var base64 = text.Replace('-', '+').Replace('_', '/');
        base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
        return Convert.FromBase64String(base64);
    }
}
