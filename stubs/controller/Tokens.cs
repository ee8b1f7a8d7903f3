// STAND-IN for the controller, written from the client core's code in src/ (not the real product).
// Tokens, in the form the client's Shared.Client.Tokens.TokenParser reads: compact JWS
// base64url(header).base64url(payload).base64url(signature), header {"alg":"ES256","typ":"JWT","kid":...},
// signed with the token-signing key (public key in <state>/token-signing-public.pem; the signature is the
// 64-byte IEEE P1363 r||s form of JWS ES256). No "zip" header: payloads are not compressed.
// Payload claims:
//   every token:        iss, sub (username), iat, nbf, exp, jti, tokenType ("claims" | "entitlement")
//   claims token:       username, dn, provider, providerId, groups[], deviceId, claims{...} (remedy claims)
//   entitlement token:  dn, claimsTokenId, allocatedIpv4, allocatedIpv6, site (SiteInfo), entitlements[{name, policyNames}]
// The device-claims ("untrusted claims") token of the client is unsigned (alg none); it is only decoded.

using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ControllerStub;

public sealed class Tokens
{
    public const string Issuer = "controller-stand-in";
    private readonly ECDsa _key;
    private readonly string _keyId;

    public Tokens(ECDsa key)
    {
        _key = key;
        _keyId = Convert.ToHexStringLower(SHA256.HashData(key.ExportSubjectPublicKeyInfo()))[..16];
    }

    /// <summary>Signs a payload; adds iss, iat, nbf, exp and jti.</summary>
    public string Sign(JsonObject payload, TimeSpan lifetime, out string tokenId)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        tokenId = Guid.NewGuid().ToString();
        payload["iss"] = Issuer;
        payload["iat"] = now;
        payload["nbf"] = now - 60;
        payload["exp"] = now + (long)lifetime.TotalSeconds;
        payload["jti"] = tokenId;
        var header = new JsonObject { ["alg"] = "ES256", ["typ"] = "JWT", ["kid"] = _keyId };
        var signingInput = B64(Encoding.UTF8.GetBytes(header.ToJsonString())) + "." + B64(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        var signature = _key.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return signingInput + "." + B64(signature);
    }

    /// <summary>The payload of a token signed by this controller that is of type <paramref name="type"/> and not expired; else null.</summary>
    public JsonObject? Verify(string? token, string type)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 })
        {
            return null;
        }
        try
        {
            var header = JsonNode.Parse(Unb64(parts[0])) as JsonObject;
            if (header?["alg"]?.GetValue<string>() != "ES256")
            {
                return null;
            }
            var signature = Unb64(parts[2]);
            if (!_key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            {
                return null;
            }
            var payload = JsonNode.Parse(Unb64(parts[1])) as JsonObject;
            if (payload?["tokenType"]?.GetValue<string>() != type || payload["exp"]?.GetValue<long>() < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            {
                return null;
            }
            return payload;
        }
        catch (Exception e) when (e is FormatException or System.Text.Json.JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>The payload of an unsigned (or any) JWT, without verification; null if it is not a JWT.</summary>
    public static JsonObject? Decode(string? token)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 })
        {
            return null;
        }
        try
        {
            return JsonNode.Parse(Unb64(parts[1])) as JsonObject;
        }
        catch (Exception e) when (e is FormatException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static string B64(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Unb64(string text)
    {
        var b = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(b.PadRight(b.Length + (4 - b.Length % 4) % 4, '='));
    }
}
