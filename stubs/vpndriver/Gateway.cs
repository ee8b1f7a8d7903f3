// STAND-IN for the VPN driver process and the gateways behind it, written only from the client core's code in src/.
// The gateway end of a site's control channel: JSON-RPC 2.0 messages that the client relays in "send-to".
//
// Client -> gateway (ControlChannelClient; params = AuthTokenContract {claimsToken, untrustedClaimsToken,
// entitlementToken, version}, UnreachableSitesContract {sites, version}):
//   login              all tokens checked; result true, or an error whose code is ControlChannelClient's
//                      ControlChannelErrorCodes: 0 NoSession, 1 ServerError, 2 InvalidMessage, 3 ClaimsTokenInvalid,
//                      4 EntitlementTokenInvalid, 5 ClaimsTokenExpired, 6 EntitlementTokenExpired,
//                      7 EntitlementTokenRevoked, 8 ClaimsTokenRevoked, 9 UntrustedClaimsTokenInvalid
//   update-tokens      needs a session from a login on this gateway (else 0); each non-null token replaces the
//                      session's one after the same checks
//   unreachable-sites  result true
// Checks: claims and entitlement tokens are compact JWS ES256 signed with the controller's token-signing key
// (the controller stand-in's Tokens.cs), "zip":"DEF" payloads are inflated as TokenParser does; "tokenType" must be
// "claims" / "entitlement" when present; "exp" in the past = expired; a "jti" revoked by the "revoke" command =
// revoked; the entitlement token's site.name must be this site and its "sub" the claims token's "sub". The
// untrusted claims token (unsigned, alg none) must only decode to a JSON object.
// Anything else from the client (answers to pushed requests, notifications) is printed.
// When half of a session's claims token lifetime is left, "token-renewal-notification" {id, timeLeft} is pushed.

using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VpnDriverStub;

public sealed class Gateway(string siteName, TokenChecker tokens, string label)
{
    private enum ErrorCode
    {
        NoSession = 0,
        ServerError = 1,
        InvalidMessage = 2,
        ClaimsTokenInvalid = 3,
        EntitlementTokenInvalid = 4,
        ClaimsTokenExpired = 5,
        EntitlementTokenExpired = 6,
        EntitlementTokenRevoked = 7,
        ClaimsTokenRevoked = 8,
        UntrustedClaimsTokenInvalid = 9
    }

    private sealed class GatewayError(ErrorCode code, string why) : Exception(why)
    {
        public ErrorCode Code { get; } = code;
    }

    private JsonObject? _claims;
    private JsonObject? _entitlement;
    private Timer? _renewalTimer;

    /// <summary>Sends a message from this gateway to the client (set by the connection).</summary>
    public Action<JsonObject>? Push { get; set; }

    /// <summary>Handles one control-channel message from the client; returns the answer, or null if none is due.</summary>
    public JsonObject? Handle(JsonObject message)
    {
        var method = message["method"] is JsonValue m && m.TryGetValue<string>(out var name) ? name : null;
        var id = message["id"];
        if (method == null)
        {
            Program.Print($"{label} <- client answer: {message.ToJsonString()}");
            return null;
        }
        JsonNode? result;
        try
        {
            result = method switch
            {
                "login" => Login(message["params"]),
                "update-tokens" => UpdateTokens(message["params"]),
                "unreachable-sites" => UnreachableSites(message["params"]),
                _ => null
            };
            if (result == null)
            {
                Program.Print($"{label} <- client {(id == null ? "notification" : "request")} '{method}': {message.ToJsonString()}");
                return id == null ? null : Answer(id, "error", new JsonObject { ["code"] = -32601, ["message"] = $"Method not found: {method}" });
            }
        }
        catch (GatewayError e)
        {
            Program.Print($"{label}: {method} -> error {(int)e.Code} {e.Code} ({e.Message})");
            return id == null ? null : Answer(id, "error", new JsonObject { ["code"] = (int)e.Code, ["message"] = $"{e.Code}: {e.Message}" });
        }
        Program.Print($"{label}: {method} -> {result.ToJsonString()}");
        return id == null ? null : Answer(id, "result", result);
    }

    private static JsonObject Answer(JsonNode id, string kind, JsonNode value) =>
        new() { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone(), [kind] = value };

    private JsonNode Login(JsonNode? parameters)
    {
        var p = Parameters(parameters);
        var claims = CheckClaims(Text(p["claimsToken"]));
        var entitlement = CheckEntitlement(Text(p["entitlementToken"]));
        CheckUntrusted(Text(p["untrustedClaimsToken"]));
        CheckPair(claims, entitlement);
        _claims = claims;
        _entitlement = entitlement;
        ScheduleRenewal(claims);
        Program.Print($"{label}: session for '{Text(claims["sub"])}' (claims {Text(claims["jti"])}, entitlement {Text(entitlement["jti"])}, version {p["version"]?.ToJsonString() ?? "-"})");
        return true;
    }

    private JsonNode UpdateTokens(JsonNode? parameters)
    {
        var p = Parameters(parameters);
        if (_claims == null || _entitlement == null)
        {
            throw new GatewayError(ErrorCode.NoSession, "no session on this gateway");
        }
        var claimsToken = Text(p["claimsToken"]);
        var entitlementToken = Text(p["entitlementToken"]);
        var untrustedToken = Text(p["untrustedClaimsToken"]);
        var claims = claimsToken == null ? _claims : CheckClaims(claimsToken);
        var entitlement = entitlementToken == null ? _entitlement : CheckEntitlement(entitlementToken);
        if (untrustedToken != null)
        {
            CheckUntrusted(untrustedToken);
        }
        CheckPair(claims, entitlement);
        _claims = claims;
        _entitlement = entitlement;
        ScheduleRenewal(claims);
        return true;
    }

    // When half of the session's claims token lifetime is left, the gateway tells the client with a
    // "token-renewal-notification" {id: jti, timeLeft: seconds} (ControlChannelClientRpcService).
    private void ScheduleRenewal(JsonObject claims)
    {
        var jti = Text(claims["jti"]);
        var left = (claims["exp"]?.GetValue<long>() ?? 0) - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        _renewalTimer?.Dispose();
        _renewalTimer = new Timer(_ =>
        {
            if (_claims == null || Text(_claims["jti"]) != jti)
            {
                return;
            }
            var timeLeft = Math.Max(0, (_claims["exp"]?.GetValue<long>() ?? 0) - DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            Program.Print($"{label}: token-renewal-notification for claims token {jti} ({timeLeft} s left)");
            Push?.Invoke(new JsonObject
            {
                ["jsonrpc"] = "2.0", ["method"] = "token-renewal-notification",
                ["params"] = new JsonObject { ["id"] = jti, ["timeLeft"] = timeLeft }
            });
        }, null, TimeSpan.FromSeconds(Math.Max(0, left / 2.0)), Timeout.InfiniteTimeSpan);
    }

    private JsonNode UnreachableSites(JsonNode? parameters)
    {
        Program.Print($"{label}: unreachable sites {parameters?["sites"]?.ToJsonString()}");
        return true;
    }

    private static JsonObject Parameters(JsonNode? parameters) =>
        parameters as JsonObject ?? throw new GatewayError(ErrorCode.InvalidMessage, "params is not an object");

    private JsonObject CheckClaims(string? token) =>
        Check(token, "claims", ErrorCode.ClaimsTokenInvalid, ErrorCode.ClaimsTokenExpired, ErrorCode.ClaimsTokenRevoked);

    private JsonObject CheckEntitlement(string? token)
    {
        var payload = Check(token, "entitlement", ErrorCode.EntitlementTokenInvalid, ErrorCode.EntitlementTokenExpired, ErrorCode.EntitlementTokenRevoked);
        var site = Text(payload["site"]?["name"]);
        if (site != siteName)
        {
            throw new GatewayError(ErrorCode.EntitlementTokenInvalid, $"the entitlement token is for site '{site}', not '{siteName}'");
        }
        return payload;
    }

    private static void CheckUntrusted(string? token)
    {
        if (!string.IsNullOrEmpty(token) && TokenChecker.Decode(token) == null)
        {
            throw new GatewayError(ErrorCode.UntrustedClaimsTokenInvalid, "the untrusted claims token is not a JWT with a JSON payload");
        }
    }

    private static void CheckPair(JsonObject claims, JsonObject entitlement)
    {
        if (Text(claims["sub"]) != Text(entitlement["sub"]))
        {
            throw new GatewayError(ErrorCode.EntitlementTokenInvalid, $"the entitlement token is for '{Text(entitlement["sub"])}', the claims token for '{Text(claims["sub"])}'");
        }
    }

    private JsonObject Check(string? token, string type, ErrorCode invalid, ErrorCode expired, ErrorCode revoked)
    {
        var (verdict, payload, why) = tokens.Check(token, type);
        return verdict switch
        {
            TokenChecker.Verdict.Valid => payload!,
            TokenChecker.Verdict.Expired => throw new GatewayError(expired, why),
            TokenChecker.Verdict.Revoked => throw new GatewayError(revoked, why),
            TokenChecker.Verdict.NoKey => throw new GatewayError(ErrorCode.ServerError, why),
            _ => throw new GatewayError(invalid, why)
        };
    }

    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
}

/// <summary>Checks the controller's tokens against its token-signing public key (PEM, read at each check).</summary>
public sealed class TokenChecker(string keyPath)
{
    public enum Verdict
    {
        Valid,
        Invalid,
        Expired,
        Revoked,
        NoKey
    }

    private static readonly HashSet<string> RevokedIds = new();

    public static void Revoke(string tokenId)
    {
        lock (RevokedIds)
        {
            RevokedIds.Add(tokenId);
        }
    }

    public (Verdict, JsonObject?, string) Check(string? token, string type)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 })
        {
            return (Verdict.Invalid, null, $"the {type} token is missing or not a compact JWT");
        }
        using var key = ECDsa.Create();
        try
        {
            key.ImportFromPem(File.ReadAllText(keyPath));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or CryptographicException)
        {
            return (Verdict.NoKey, null, $"the controller's token-signing key '{keyPath}' cannot be read: {e.Message}");
        }
        try
        {
            var header = JsonNode.Parse(Unbase64(parts[0])) as JsonObject;
            if (header?["alg"]?.GetValue<string>() != "ES256")
            {
                return (Verdict.Invalid, null, $"the {type} token is not ES256");
            }
            if (!key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Unbase64(parts[2]), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            {
                return (Verdict.Invalid, null, $"the {type} token's signature does not verify with the controller's key");
            }
            var payload = ReadPayload(header, parts[1]);
            if (payload == null)
            {
                return (Verdict.Invalid, null, $"the {type} token's payload is not a JSON object");
            }
            var tokenType = payload["tokenType"]?.GetValue<string>();
            if (tokenType != null && tokenType != type)
            {
                return (Verdict.Invalid, null, $"a '{tokenType}' token was given as the {type} token");
            }
            var tokenId = payload["jti"]?.GetValue<string>();
            lock (RevokedIds)
            {
                if (tokenId != null && RevokedIds.Contains(tokenId))
                {
                    return (Verdict.Revoked, null, $"the {type} token '{tokenId}' is revoked");
                }
            }
            var expires = payload["exp"]?.GetValue<long>();
            if (expires < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            {
                return (Verdict.Expired, null, $"the {type} token '{tokenId}' expired at {DateTimeOffset.FromUnixTimeSeconds(expires.Value):u}");
            }
            return (Verdict.Valid, payload, "");
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException or InvalidDataException)
        {
            return (Verdict.Invalid, null, $"the {type} token cannot be read: {e.Message}");
        }
    }

    /// <summary>The payload of a JWT without any check (the unsigned untrusted claims token); null if it is none.</summary>
    public static JsonObject? Decode(string token)
    {
        var parts = token.Split('.');
        if (parts.Length != 3)
        {
            return null;
        }
        try
        {
            return ReadPayload(JsonNode.Parse(Unbase64(parts[0])) as JsonObject, parts[1]);
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException or InvalidDataException)
        {
            return null;
        }
    }

    private static JsonObject? ReadPayload(JsonObject? header, string part)
    {
        var bytes = Unbase64(part);
        if (header?["zip"]?.GetValue<string>() == "DEF")
        {
            using var input = new MemoryStream(bytes);
            using var deflate = new DeflateStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            deflate.CopyTo(output);
            bytes = output.ToArray();
        }
        return JsonNode.Parse(bytes) as JsonObject;
    }

    private static byte[] Unbase64(string text)
    {
        var base64 = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
    }
}
