// STAND-IN for the controller, written from the client core's code in src/ (not the real product).
// The operations of Shared.Client.Logic.Components.Controller.ControllerRoutes (the single route table, compiled as is),
// with the request bodies of the client's ControllerFetcher and the answers its contract types read
// (AuthenticationData, AuthorizationData, ProviderNameObject, OtpInitializationResponseContract, DeviceScriptFileContract,
// OnBoardingRestErrorContract, AuthenticationErrorContract, RestErrorContract). JSON is camelCase.
// Status codes the client tells apart: 303 (SAML without a token), 401, 402 (licence), 404 (no next CA, unknown
// provider), 406 (API version, body {"maxVersion": n}), 412 (on-boarding OTP required). SAML and OIDC are checked
// against Idp.cs, certificates against UserCertificates.cs, second factors (TOTP, push, FIDO2) against Mfa.cs.

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.Controller;

namespace ControllerStub;

public sealed class Api
{
    private readonly Settings _settings;
    private readonly Pki _pki;
    private readonly Tokens _tokens;
    private readonly object _lock = new();
    private int _authorizations;
    private readonly Dictionary<string, Session> _sessions = new();      // active claims tokens by jti
    private readonly HashSet<string> _licensedUsers = new(StringComparer.OrdinalIgnoreCase);

    public Api(Settings settings, Pki pki)
    {
        _settings = settings;
        _pki = pki;
        _tokens = new Tokens(pki.TokenKey);
        Idp = new Idp(settings);
        _userCertificates = new UserCertificates(pki.StateDir, settings);
        _mfa = new Mfa(pki.StateDir);
    }

    private readonly Mfa _mfa;

    private readonly UserCertificates _userCertificates;

    /// <summary>The SAML and OIDC identity providers this controller trusts (Idp.cs).</summary>
    public Idp Idp { get; }

    private sealed record Session(string Username, string Provider);

    /// <summary>Every route of the table with its handler; Program maps them all and refuses to start if one is missing.</summary>
    public Dictionary<ControllerRoute, Func<HttpContext, Task<IResult>>> Handlers() => new()
    {
        [ControllerRoutes.GetCaCertificate] = _ => Task.FromResult(Results.Json(new { certificate = _pki.CaPem }, Settings.Json)),
        [ControllerRoutes.GetNextCaCertificate] = GetNextCaCertificate,
        [ControllerRoutes.GetProviderByName] = ctx => Task.FromResult(ProviderAnswer(_settings.FindProvider(ctx.Request.RouteValues["name"] as string))),
        [ControllerRoutes.GetProviderById] = ctx => Task.FromResult(ProviderAnswer(Guid.TryParse(ctx.Request.RouteValues["id"] as string, out var id)
            ? _settings.IdentityProviders.FirstOrDefault(p => p.Id == id) : null)),
        [ControllerRoutes.Authenticate] = Authenticate,
        [ControllerRoutes.RefreshClaimsToken] = RefreshClaimsToken,
        [ControllerRoutes.Authorize] = Authorize,
        [ControllerRoutes.InitializeOnBoardingOtp] = InitializeOnBoardingOtp,
        [ControllerRoutes.InitializeOtp] = InitializeOtp,
        [ControllerRoutes.OnBoardWithOtp] = OnBoardWithOtp,
        [ControllerRoutes.Otp] = Otp,
        [ControllerRoutes.EnterPassword] = EnterPassword,
        [ControllerRoutes.SignVpnCertificate] = SignVpnCertificate,
        [ControllerRoutes.DownloadScripts] = DownloadScripts,
        [ControllerRoutes.UploadLogs] = UploadLogs,
        [ControllerRoutes.Logout] = Logout,
    };

    // ---- request bodies (as ControllerFetcher writes them) ----

    private sealed class DeviceInfoBody
    {
        public string? DeviceId { get; set; }
        public string? MachineName { get; set; }
        public string? Platform { get; set; }
    }

    private sealed class AuthenticationBody
    {
        public string? ProviderName { get; set; }
        public string? ProviderType { get; set; }
        public string? Username { get; set; }
        public string? Password { get; set; }
        public string? SamlResponse { get; set; }
        public string? IdToken { get; set; }
        public JsonObject? SignedData { get; set; }
        public DeviceInfoBody? DeviceInfo { get; set; }
        public string? OnBoardingCookie { get; set; }
        public string? Otp { get; set; }
        public string? RadiusState { get; set; }
    }

    private sealed class AuthorizationBody { public string? DeviceClaimsToken { get; set; } }
    private sealed class OtpInitializationBody { public Guid ProviderId { get; set; } public string? Password { get; set; } }

    private sealed class OtpBody
    {
        public string? ClaimSuffix { get; set; }
        public Guid ProviderId { get; set; }
        public string? Otp { get; set; }
        public string? State { get; set; }
        public bool Push { get; set; }
        public bool Fido2 { get; set; }
        public bool SendPassword { get; set; }
    }

    private sealed class EnterPasswordBody
    {
        public string? ClaimSuffix { get; set; }
        public Guid ProviderId { get; set; }
        public string? Password { get; set; }
        public string? SamlToken { get; set; }
        public string? IdToken { get; set; }
        public string? AccessToken { get; set; }
        public JsonObject? SignedData { get; set; }
    }

    private sealed class SignCertificateBody { public string? PublicKey { get; set; } }
    private sealed class DownloadScriptsBody { public List<string>? Names { get; set; } }

    // ---- operations ----

    private async Task<IResult> GetNextCaCertificate(HttpContext ctx)
    {
        if (Claims(ctx) is null)
        {
            return Error(401, "The claims token is missing, invalid or expired.");
        }
        await Task.CompletedTask;
        return _pki.NextCaPem == null
            ? Error(404, "There is no next CA certificate.")
            : Results.Json(new { certificate = _pki.NextCaPem }, Settings.Json);
    }

    private IResult ProviderAnswer(ProviderSettings? p)
    {
        if (p == null)
        {
            return Error(404, "No such identity provider.");
        }
        return Results.Json(new
        {
            id = p.Id, name = p.Name, type = p.Type, redirectUrl = p.RedirectUrl,
            certificatePriorities = p.CertificatePriorities?.Select(c => new { name = c.Name, priority = c.Priority }),
            issuer = p.Issuer, clientId = p.ClientId, scope = p.Scope
        }, Settings.Json);
    }

    private async Task<IResult> Authenticate(HttpContext ctx)
    {
        var body = await Body<AuthenticationBody>(ctx);
        if (body == null)
        {
            return Error(400, "The request has no JSON body.");
        }
        if (!FirstFactor(body, out var user, out var failure))
        {
            return failure!;
        }
        if (Mfa.Method(user!) != null && !ValidOnBoardingCookie(body.OnBoardingCookie, user, body.DeviceInfo))
        {
            return Results.Json(new
            {
                message = "On-boarding of this device needs a one-time password.",
                otpRequired = true,
                otpMessage = "Enter the code of your authenticator app.",
                username = user.Username
            }, Settings.Json, statusCode: 412);
        }
        return AuthenticationAnswer(user, body.DeviceInfo, onBoardingCookie: null);
    }

    private async Task<IResult> RefreshClaimsToken(HttpContext ctx)
    {
        var claims = Claims(ctx);
        if (claims is null)
        {
            return Error(401, "The claims token is missing, invalid or expired.");
        }
        await Task.CompletedTask;
        return Results.Json(new { claimsToken = Reissue(claims, extraClaim: null) }, Settings.Json);
    }

    private async Task<IResult> Authorize(HttpContext ctx)
    {
        var claims = Claims(ctx);
        if (claims is null)
        {
            return Error(401, "The claims token is missing, invalid or expired.");
        }
        var body = await Body<AuthorizationBody>(ctx);
        if (!string.IsNullOrEmpty(body?.DeviceClaimsToken) && Tokens.Decode(body.DeviceClaimsToken) == null)
        {
            return Error(400, "The device claims token is not a JWT.");
        }
        var user = UserOf(claims);
        if (user == null)
        {
            return Error(401, "The user of the claims token no longer exists.");
        }
        Console.WriteLine($"controller: authorize '{user.Username}' with device claims {Tokens.Decode(body?.DeviceClaimsToken)?.ToJsonString() ?? "none"}");
        Console.WriteLine($"controller: authorize '{user.Username}' with remedy claims {claims["claims"]?.ToJsonString() ?? "none"}");
        lock (_lock)
        {
            if (!_licensedUsers.Contains(user.Username))
            {
                if (_licensedUsers.Count >= _settings.UserLicenseLimit)
                {
                    return Error(402, $"The user licence limit ({_settings.UserLicenseLimit}) has been reached.");
                }
                _licensedUsers.Add(user.Username);
            }
        }

        var tokens = new List<string>();
        var siteEntitlements = new List<object>();
        var userIndex = _settings.Users.IndexOf(user);
        foreach (var site in _settings.Sites)
        {
            var granted = site.Entitlements.Where(e => e.Grants(user)).Select(e => new { name = e.Name, policyNames = e.PolicyNames }).ToList();
            if (granted.Count == 0)
            {
                continue;
            }
            var payload = new JsonObject
            {
                ["tokenType"] = "entitlement",
                ["sub"] = user.Username,
                ["dn"] = claims["dn"]?.GetValue<string>(),
                ["claimsTokenId"] = claims["jti"]?.GetValue<string>(),
                ["allocatedIpv4"] = site.AllocateAddress(site.Ipv4Pool, userIndex),
                ["allocatedIpv6"] = site.AllocateAddress(site.Ipv6Pool, userIndex),
                ["site"] = JsonSerializer.SerializeToNode(new
                {
                    id = site.Id, name = site.Name, description = site.Description,
                    gateways = site.Gateways.Select(g => new
                    {
                        name = g.Name, host = g.Port > 0 ? $"{g.Host}:{g.Port}" : g.Host, vpnProtocol = g.VpnProtocol.ToLowerInvariant(), weight = g.Weight
                    }),
                    connectionBrokers = Array.Empty<object>(),
                    routes = site.Routes, excludedRoutes = site.ExcludedRoutes, entitlementBasedRouting = false
                }, Settings.Json),
                ["entitlements"] = JsonSerializer.SerializeToNode(granted, Settings.Json)
            };
            tokens.Add(_tokens.Sign(payload, TimeSpan.FromMinutes(_settings.EntitlementTokenMinutes), out _));
            siteEntitlements.Add(new { name = site.Name, entitlements = granted });
        }

        return Results.Json(new
        {
            tokens, siteEntitlements, messageOfTheDay = _settings.MessageOfTheDay, profileSettings = UserActions.ProfileSettings(_settings, Interlocked.Increment(ref _authorizations)),
            clientUpdateUrl = _settings.ClientUpdate?.Url, forceClientUpdate = _settings.ClientUpdate?.Force ?? false
        }, Settings.Json);
    }

    private async Task<IResult> InitializeOnBoardingOtp(HttpContext ctx)
    {
        var body = await Body<AuthenticationBody>(ctx);
        if (body == null)
        {
            return Error(400, "The request has no JSON body.");
        }
        if (!FirstFactor(body, out var user, out var failure))
        {
            return failure!;
        }
        return Seed(user!);
    }

    private async Task<IResult> InitializeOtp(HttpContext ctx)
    {
        var claims = Claims(ctx);
        if (claims is null)
        {
            return Error(401, "The claims token is missing, invalid or expired.");
        }
        var body = await Body<OtpInitializationBody>(ctx);
        var user = UserOf(claims);
        if (user == null || body == null)
        {
            return Error(400, "Unknown user or no JSON body.");
        }
        return Seed(user);
    }

    private async Task<IResult> OnBoardWithOtp(HttpContext ctx)
    {
        var body = await Body<AuthenticationBody>(ctx);
        if (body == null)
        {
            return Error(400, "The request has no JSON body.");
        }
        if (!FirstFactor(body, out var user, out _))
        {
            return Results.Json(new { failureType = "Login", message = "The first authentication is not valid any more." }, Settings.Json, statusCode: 401);
        }
        if (Mfa.Method(user!) == null)
        {
            return Error(400, "This user has no second factor.");
        }
        if (await _mfa.CheckAsync(user!, body.Otp) is { } reason)
        {
            return Results.Json(new { failureType = "Otp", message = reason }, Settings.Json, statusCode: 401);
        }
        var cookie = _tokens.Sign(new JsonObject
        {
            ["tokenType"] = "onboarding",
            ["sub"] = user.Username,
            ["provider"] = user.Provider,
            ["deviceId"] = body.DeviceInfo?.DeviceId
        }, TimeSpan.FromDays(30), out _);
        return AuthenticationAnswer(user, body.DeviceInfo, cookie);
    }

    private async Task<IResult> Otp(HttpContext ctx)
    {
        var claims = Claims(ctx);
        if (claims is null)
        {
            return Error(401, "The claims token is missing, invalid or expired.");
        }
        var body = await Body<OtpBody>(ctx);
        var user = UserOf(claims);
        if (body == null || user == null || string.IsNullOrEmpty(body.ClaimSuffix))
        {
            return Error(400, "Unknown user, no JSON body or no claim suffix.");
        }
        if (Mfa.Method(user) == null)
        {
            return Error(400, "This user has no second factor.");
        }
        if (await _mfa.CheckAsync(user, body.Otp) is { } reason)
        {
            return Error(401, reason);
        }
        return Results.Json(new { claimsToken = Reissue(claims, body.ClaimSuffix) }, Settings.Json);
    }

    private async Task<IResult> EnterPassword(HttpContext ctx)
    {
        var claims = Claims(ctx);
        if (claims is null)
        {
            return Error(401, "The claims token is missing, invalid or expired.");
        }
        var body = await Body<EnterPasswordBody>(ctx);
        var user = UserOf(claims);
        if (body == null || user == null || string.IsNullOrEmpty(body.ClaimSuffix))
        {
            return Error(400, "Unknown user, no JSON body or no claim suffix.");
        }
        var provider = _settings.FindProvider(user.Provider)!;
        string? reason = "The password is not valid.";
        var valid = provider.Type switch
        {
            "Credentials" when body.Password != null => PasswordMatches(user, body.Password),
            "Saml" when body.SamlToken != null => Idp.CheckSamlResponse(provider, body.SamlToken, out reason) == user,
            "Oidc" when body.IdToken != null => Idp.CheckIdToken(provider, body.IdToken, out reason) == user,
            "Certificate" when body.SignedData != null => _userCertificates.Check(provider, body.SignedData, out reason) == user,
            _ => (bool?)null
        };
        if (valid == null)
        {
            return Error(501, $"This remedy for a '{provider.Type}' provider is not implemented by this controller stand-in.");
        }
        if (valid == false)
        {
            return Error(401, reason);
        }
        return Results.Json(new { claimsToken = Reissue(claims, body.ClaimSuffix) }, Settings.Json);
    }

    private async Task<IResult> SignVpnCertificate(HttpContext ctx)
    {
        var claims = Claims(ctx);
        if (claims is null)
        {
            return Error(401, "The claims token is missing, invalid or expired.");
        }
        var body = await Body<SignCertificateBody>(ctx);
        if (string.IsNullOrWhiteSpace(body?.PublicKey))
        {
            return Error(400, "The request has no public key.");
        }
        try
        {
            var certificate = _pki.SignClientCertificate(body.PublicKey, claims["dn"]!.GetValue<string>(), TimeSpan.FromDays(_settings.VpnCertificateDays));
            return Results.Json(new { certificate }, Settings.Json);
        }
        catch (FormatException e)
        {
            return Error(400, e.Message);
        }
    }

    private async Task<IResult> DownloadScripts(HttpContext ctx)
    {
        if (Claims(ctx) is null)
        {
            return Error(401, "The claims token is missing, invalid or expired.");
        }
        var body = await Body<DownloadScriptsBody>(ctx);
        var files = new List<object>();
        foreach (var name in body?.Names ?? new List<string>())
        {
            var script = _settings.DeviceScripts.FirstOrDefault(s => s.Name == name);
            if (script == null)
            {
                return Error(404, $"No device script '{name}'.");
            }
            files.Add(new { name = script.Name, filename = script.Filename, file = Encoding.UTF8.GetBytes(script.Content) });
        }
        return Results.Json(files, Settings.Json);
    }

    private async Task<IResult> UploadLogs(HttpContext ctx)
    {
        if (Claims(ctx) is null)
        {
            return Error(401, "The claims token is missing, invalid or expired.");
        }
        if (!ctx.Request.HasFormContentType)
        {
            return Error(400, "Expected multipart/form-data.");
        }
        var form = await ctx.Request.ReadFormAsync();
        var file = form.Files["file"];
        if (file == null)
        {
            return Error(400, "The form has no field 'file'.");
        }
        var id = SafeName(ctx.Request.RouteValues["id"] as string);
        var hostname = SafeName(ctx.Request.Query["hostname"].ToString());
        var dir = Path.Combine(_pki.StateDir, "logs");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, $"{id}-{hostname}.zip");
        await using (var output = File.Create(path))
        {
            await file.CopyToAsync(output);
        }
        Console.WriteLine($"controller: logs stored in {path} ({file.Length} bytes)");
        return Results.Ok();
    }

    private async Task<IResult> Logout(HttpContext ctx)
    {
        var claims = Claims(ctx);
        if (claims is null)
        {
            return Error(401, "The claims token is missing, invalid or expired.");
        }
        await Task.CompletedTask;
        Console.WriteLine($"controller: logout of claims token {claims["jti"]}");
        lock (_lock)
        {
            if (_sessions.Remove(claims["jti"]!.GetValue<string>(), out var session) &&
                _sessions.Values.All(s => !string.Equals(s.Username, session.Username, StringComparison.OrdinalIgnoreCase)))
            {
                _licensedUsers.Remove(session.Username);
            }
        }
        return Results.Ok();
    }

    // ---- helpers ----

    /// <summary>Checks the first factor of an authentication body; on failure <paramref name="failure"/> is the answer.</summary>
    private bool FirstFactor(AuthenticationBody body, out UserSettings? user, out IResult? failure)
    {
        user = null;
        failure = null;
        var provider = _settings.FindProvider(body.ProviderName);
        if (provider == null)
        {
            failure = Error(401, $"Unknown identity provider '{body.ProviderName}'.");
            return false;
        }
        switch (provider.Type)
        {
            case "Credentials":
                user = _settings.FindUser(provider.Name, body.Username);
                if (user == null || body.Password == null || !PasswordMatches(user, body.Password))
                {
                    user = null;
                    failure = Error(401, "Invalid username or password.");
                    return false;
                }
                if (user.NextPassword != null)
                {
                    Console.WriteLine($"controller: password of '{user.Username}' changed");
                    (user.Password, user.NextPassword) = (user.NextPassword, null);
                }
                return true;
            case "Saml" when string.IsNullOrEmpty(body.SamlResponse):
                // The client answers a 303 by opening the browser flow (ConnectSamlLoginHandler).
                failure = provider.RedirectUrl == null
                    ? Error(501, "The SAML provider has no redirect URL.")
                    : new StatusWithLocation(303, provider.RedirectUrl);
                return false;
            case "Saml":
                user = Idp.CheckSamlResponse(provider, body.SamlResponse!, out var samlReason);
                failure = user == null ? Error(401, samlReason) : null;
                return user != null;
            case "Oidc" when !string.IsNullOrEmpty(body.IdToken):
                user = Idp.CheckIdToken(provider, body.IdToken, out var oidcReason);
                failure = user == null ? Error(401, oidcReason) : null;
                return user != null;
            case "Certificate":
                user = _userCertificates.Check(provider, body.SignedData, out var certificateReason);
                failure = user == null ? Error(401, certificateReason) : null;
                return user != null;
            default:
                failure = Error(501, $"Authentication with a '{provider.Type}' provider is not implemented by this controller stand-in.");
                return false;
        }
    }

    private static bool PasswordMatches(UserSettings user, string password) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(user.Password), Encoding.UTF8.GetBytes(password));

    private bool ValidOnBoardingCookie(string? cookie, UserSettings user, DeviceInfoBody? device)
    {
        var payload = _tokens.Verify(cookie, "onboarding");
        return payload != null
               && string.Equals(payload["sub"]?.GetValue<string>(), user.Username, StringComparison.OrdinalIgnoreCase)
               && payload["provider"]?.GetValue<string>() == user.Provider
               && payload["deviceId"]?.GetValue<string>() == device?.DeviceId;
    }

    private IResult AuthenticationAnswer(UserSettings user, DeviceInfoBody? device, string? onBoardingCookie)
    {
        var provider = _settings.FindProvider(user.Provider)!;
        var payload = new JsonObject
        {
            ["tokenType"] = "claims",
            ["sub"] = user.Username,
            ["username"] = user.Username,
            ["dn"] = $"CN={user.Username},OU={provider.Name}",
            ["provider"] = provider.Name,
            ["providerId"] = provider.Id.ToString(),
            ["groups"] = new JsonArray(user.Groups.Select(g => (JsonNode)JsonValue.Create(g)!).ToArray()),
            ["deviceId"] = device?.DeviceId,
            ["machineName"] = device?.MachineName,
            ["platform"] = device?.Platform,
            ["claims"] = new JsonObject()
        };
        var claimsToken = Issue(payload);
        return Results.Json(new
        {
            claimsToken,
            onBoardingCookie,
            onDemandClaims = _settings.OnDemandClaims.Select(c => new { name = c.Name, function = c.Function, argument = c.Argument }),
            deviceScriptChecksums = _settings.DeviceScripts.Select(s => new
            {
                name = s.Name, filename = s.Filename,
                checksumSha256 = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s.Content)))
            }),
            passwordWarning = _settings.PasswordWarning,
            inactivityTimeoutMinutes = _settings.InactivityTimeoutMinutes,
            networkInactivityTimeoutEnabled = _settings.NetworkInactivityTimeoutEnabled
        }, Settings.Json);
    }

    private string Issue(JsonObject payload)
    {
        var token = _tokens.Sign(payload, TimeSpan.FromMinutes(_settings.ClaimsTokenMinutes), out var jti);
        lock (_lock)
        {
            _sessions[jti] = new Session(payload["username"]!.GetValue<string>(), payload["provider"]!.GetValue<string>());
        }
        return token;
    }

    /// <summary>A new claims token with the same content, optionally with a remedy claim; the old one is retired.</summary>
    private string Reissue(JsonObject claims, string? extraClaim)
    {
        var payload = (JsonObject)claims.DeepClone();
        foreach (var name in new[] { "iss", "iat", "nbf", "exp", "jti" })
        {
            payload.Remove(name);
        }
        if (extraClaim != null)
        {
            var extra = payload["claims"] as JsonObject ?? new JsonObject();
            extra[extraClaim] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            payload["claims"] = extra;
        }
        lock (_lock)
        {
            _sessions.Remove(claims["jti"]!.GetValue<string>());
        }
        return Issue(payload);
    }

    /// <summary>The verified payload of the Bearer claims token of an active session, or null.</summary>
    private JsonObject? Claims(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        if (!header.StartsWith(ControllerRoutes.AuthorizationScheme, StringComparison.Ordinal))
        {
            return null;
        }
        var payload = _tokens.Verify(header.Substring(ControllerRoutes.AuthorizationScheme.Length).Trim(), "claims");
        lock (_lock)
        {
            return payload != null && _sessions.ContainsKey(payload["jti"]!.GetValue<string>()) ? payload : null;
        }
    }

    private UserSettings? UserOf(JsonObject claims) =>
        _settings.FindUser(claims["provider"]?.GetValue<string>(), claims["username"]?.GetValue<string>());

    private IResult Seed(UserSettings user) =>
        Mfa.Method(user) == null ? Error(400, "This user has no second factor.") : Results.Json(_mfa.Seed(user), Settings.Json);

    private static async Task<T?> Body<T>(HttpContext ctx) where T : class
    {
        using var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8);
        var text = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<T>(text, Settings.Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string SafeName(string? text) =>
        string.IsNullOrEmpty(text) ? "none" : new string(text.Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_').ToArray());

    public static IResult Error(int status, string message) => Results.Json(new { message }, Settings.Json, statusCode: status);

    /// <summary>A status with a Location header and no body (303 See Other for SAML).</summary>
    private sealed class StatusWithLocation(int status, string location) : IResult
    {
        public Task ExecuteAsync(HttpContext httpContext)
        {
            httpContext.Response.StatusCode = status;
            httpContext.Response.Headers.Location = location;
            return Task.CompletedTask;
        }
    }
}

/// <summary>RFC 6238 TOTP (HMAC-SHA-1, 30 s steps, 6 digits), one step of clock skew allowed.</summary>
public static class Totp
{
    public static bool Verify(string base32Secret, string? code)
    {
        if (string.IsNullOrEmpty(code) || code.Length != 6 || !code.All(char.IsAsciiDigit))
        {
            return false;
        }
        var key = Base32(base32Secret);
        var step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        for (var delta = -1; delta <= 1; delta++)
        {
            if (Code(key, step + delta) == code)
            {
                return true;
            }
        }
        return false;
    }

    public static string Code(byte[] key, long step)
    {
        var counter = BitConverter.GetBytes(step);
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(counter);
        }
        var hash = HMACSHA1.HashData(key, counter);
        var offset = hash[^1] & 0x0f;
        var value = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (value % 1_000_000).ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static byte[] Base32(string text)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var bits = 0;
        var buffer = 0;
        var output = new List<byte>();
        foreach (var c in text.ToUpperInvariant().Where(ch => ch != '=' && ch != ' '))
        {
            var index = alphabet.IndexOf(c);
            if (index < 0)
            {
                throw new FormatException("not base32: " + c);
            }
            buffer = (buffer << 5) | index;
            bits += 5;
            if (bits >= 8)
            {
                output.Add((byte)(buffer >> (bits - 8)));
                bits -= 8;
            }
        }
        return output.ToArray();
    }
}
