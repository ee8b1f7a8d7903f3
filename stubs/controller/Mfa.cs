// STAND-IN for the controller's second factors (MFA), written from the client core's code in src/ (not the real product):
// the seeds of OtpInitializationResponseContract (OtpSeedContractExtension.ToSeed) and the check of what the client
// then sends as "otp" (on-boarding: OnBoardWithOtp; during a session: Otp with "push" / "fido2").
// Per user (Settings.cs, UserSettings): "mfa" is "Totp" (the default when "otpSecret" is set), "Push" or "Fido2".
//   Totp   seed {type "Secret", secret, otpAuthUrl} until the first good code, then {type "Registered"}; codes are
//          RFC 6238 (Totp in Api.cs), one 30 s step of skew either way.
//   Push   seed {type "Push", timeout = "pushTimeoutSeconds"}; the request is held open until the push is approved
//          or the timeout passes (then 401 "The push was not approved in time."). Approve from the command line:
//          a line "approve <username>" on the controller's stdin, or a file <state>/approve-push-<username> (removed
//          when used). The controller prints "controller: push for '<username>' waits for approval".
//   Fido2  seed {type "Fido2", challenge = WebAuthn options as a JSON string, isRegistrationFlow}: creation options
//          (rp.id "127.0.0.1") until the user has a credential, then request options with allowCredentials. The answer
//          is the authenticator's PublicKeyCredential JSON (stubs/native/shimfido2.c): clientDataJSON must carry
//          the last issued challenge, the right type and authData the SHA-256 of the rp id with the UP flag;
//          registration keeps the ES256 key of the attestation (COSE, "none" format), assertion checks the ECDSA
//          signature over authenticatorData || SHA-256(clientDataJSON). Credentials are kept in memory.

using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ControllerStub;

public sealed class Mfa
{
    private const string RpId = "127.0.0.1";
    private readonly string _stateDir;
    private readonly ConcurrentDictionary<string, bool> _totpRegistered = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, TaskCompletionSource> _pushes = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, string> _challenges = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, (string Id, ECParameters Key)> _credentials = new(StringComparer.OrdinalIgnoreCase);

    public Mfa(string stateDir)
    {
        _stateDir = stateDir;
        new Thread(() =>
        {
            while (Console.In.ReadLine() is { } line)
            {
                var parts = line.Split(' ', 2, StringSplitOptions.TrimEntries);
                if (parts is ["approve", var user] && !Approve(user))
                    Console.WriteLine($"controller: no push for '{user}' is pending");
            }
        }) { IsBackground = true }.Start();
    }

    public static string? Method(UserSettings user) => user.Mfa ?? (user.OtpSecret != null ? "Totp" : null);

    /// <summary>The OtpInitializationResponseContract for the user's method.</summary>
    public object Seed(UserSettings user)
    {
        switch (Method(user))
        {
            case "Push":
                return new { type = "Push", timeout = user.PushTimeoutSeconds };
            case "Fido2":
                var challenge = B64(RandomNumberGenerator.GetBytes(32));
                _challenges[user.Username] = challenge;
                var registered = _credentials.TryGetValue(user.Username, out var credential);
                JsonObject options = registered
                    ? new() { ["challenge"] = challenge, ["rpId"] = RpId, ["userVerification"] = "preferred",
                        ["allowCredentials"] = new JsonArray(new JsonObject { ["type"] = "public-key", ["id"] = credential.Id }) }
                    : new() { ["challenge"] = challenge, ["rp"] = new JsonObject { ["id"] = RpId, ["name"] = Tokens.Issuer },
                        ["user"] = new JsonObject { ["id"] = B64(Encoding.UTF8.GetBytes(user.Username)), ["name"] = user.Username },
                        ["pubKeyCredParams"] = new JsonArray(new JsonObject { ["type"] = "public-key", ["alg"] = -7 }) };
                return new { type = "Fido2", challenge = options.ToJsonString(), isRegistrationFlow = !registered };
            default:
                if (_totpRegistered.ContainsKey(user.Username))
                    return new { type = "Registered", inputType = "Numeric" };
                var label = Uri.EscapeDataString(Tokens.Issuer + ":" + user.Username);
                return new
                {
                    type = "Secret", secret = user.OtpSecret, inputType = "Numeric",
                    otpAuthUrl = $"otpauth://totp/{label}?secret={user.OtpSecret}&issuer={Uri.EscapeDataString(Tokens.Issuer)}"
                };
        }
    }

    /// <summary>Checks the second factor the client sent; null when it is good, else the reason.</summary>
    public async Task<string?> CheckAsync(UserSettings user, string? otp)
    {
        switch (Method(user))
        {
            case "Push":
                return await PushAsync(user) ? null : "The push was not approved in time.";
            case "Fido2":
                return CheckFido2(user, otp);
            default:
                if (user.OtpSecret == null || !Totp.Verify(user.OtpSecret, otp))
                    return "The one-time password is not valid.";
                _totpRegistered[user.Username] = true;
                return null;
        }
    }

    private bool Approve(string user) => _pushes.TryGetValue(user, out var push) && push.TrySetResult();

    private async Task<bool> PushAsync(UserSettings user)
    {
        var push = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _pushes[user.Username] = push;
        Console.WriteLine($"controller: push for '{user.Username}' waits for approval");
        var file = Path.Combine(_stateDir, "approve-push-" + user.Username);
        var until = DateTime.UtcNow.AddSeconds(user.PushTimeoutSeconds);
        while (!push.Task.IsCompleted && DateTime.UtcNow < until)
        {
            if (File.Exists(file))
            {
                File.Delete(file);
                push.TrySetResult();
            }
            await Task.WhenAny(push.Task, Task.Delay(200));
        }
        _pushes.TryRemove(new(user.Username, push));
        Console.WriteLine($"controller: push for '{user.Username}' {(push.Task.IsCompleted ? "approved" : "timed out")}");
        return push.Task.IsCompleted;
    }

    private string? CheckFido2(UserSettings user, string? otp)
    {
        try
        {
            var credential = JsonNode.Parse(otp ?? "")!.AsObject();
            var response = credential["response"]!;
            var clientData = Unb64(response["clientDataJSON"]!.GetValue<string>());
            var client = JsonNode.Parse(clientData)!;
            var registration = response["attestationObject"] != null;
            if (!_challenges.TryRemove(user.Username, out var challenge) || client["challenge"]?.GetValue<string>() != challenge
                || client["type"]?.GetValue<string>() != (registration ? "webauthn.create" : "webauthn.get"))
                return "The security key did not answer the challenge of this controller.";
            var authData = registration
                ? (byte[])Cbor.Read(Unb64(response["attestationObject"]!.GetValue<string>()), out _)!.AsMap()["authData"]!
                : Unb64(response["authenticatorData"]!.GetValue<string>());
            if (!authData.AsSpan(0, 32).SequenceEqual(SHA256.HashData(Encoding.UTF8.GetBytes(RpId))) || (authData[32] & 0x01) == 0)
                return "The security key answered for another relying party or without user presence.";
            if (registration)
            {
                var idLength = (authData[53] << 8) | authData[54];
                var id = authData.AsSpan(55, idLength).ToArray();
                var key = Cbor.Read(authData.AsSpan(55 + idLength).ToArray(), out _)!.AsMap();
                if ((long)key[3L]! != -7)
                    return "The security key's credential is not ES256.";
                _credentials[user.Username] = (B64(id), new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = (byte[])key[-2L]!, Y = (byte[])key[-3L]! }
                });
                Console.WriteLine($"controller: FIDO2 credential of '{user.Username}' registered");
                return null;
            }
            if (!_credentials.TryGetValue(user.Username, out var registered) || credential["id"]?.GetValue<string>() != registered.Id)
                return "The security key is not registered for this user.";
            using var ecdsa = ECDsa.Create(registered.Key);
            var signed = authData.Concat(SHA256.HashData(clientData)).ToArray();
            if (!ecdsa.VerifyData(signed, Unb64(response["signature"]!.GetValue<string>()), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return "The signature of the security key is not valid.";
            Console.WriteLine($"controller: FIDO2 assertion of '{user.Username}' verified");
            return null;
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or FormatException or InvalidOperationException
                                      or NullReferenceException or ArgumentException or InvalidCastException or CryptographicException)
        {
            return "The answer of the security key is not valid.";
        }
    }

    private static string B64(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Unb64(string text)
    {
        var b = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(b.PadRight(b.Length + (4 - b.Length % 4) % 4, '='));
    }

    /// <summary>The part of CBOR (RFC 8949) that attestation objects and COSE keys use: integers, byte and text strings, arrays, maps.</summary>
    private static class Cbor
    {
        public static object? Read(byte[] data, out int used)
        {
            var position = 0;
            var value = Item(data, ref position);
            used = position;
            return value;
        }

        private static object? Item(byte[] d, ref int p)
        {
            var major = d[p] >> 5;
            long n = d[p++] & 0x1f;
            if (n >= 24)
            {
                var length = 1 << (int)(n - 24);
                n = 0;
                for (var i = 0; i < length; i++) n = (n << 8) | d[p++];
            }
            switch (major)
            {
                case 0: return n;
                case 1: return -1 - n;
                case 2: { var bytes = d.AsSpan(p, (int)n).ToArray(); p += (int)n; return bytes; }
                case 3: { var text = Encoding.UTF8.GetString(d, p, (int)n); p += (int)n; return text; }
                case 4: { var list = new List<object?>(); for (var i = 0; i < n; i++) list.Add(Item(d, ref p)); return list; }
                case 5:
                {
                    var map = new Dictionary<object, object?>();
                    for (var i = 0; i < n; i++) { var key = Item(d, ref p)!; map[key] = Item(d, ref p); }
                    return map;
                }
                default: throw new FormatException($"CBOR major type {major} is not read here");
            }
        }
    }
}

internal static class CborExtensions
{
    public static Dictionary<object, object?> AsMap(this object value) => (Dictionary<object, object?>)value;
}
