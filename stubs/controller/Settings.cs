// STAND-IN for the controller, written from the client core's code in src/ (not the real product).
// The configuration file (JSON, camelCase; example: controller.example.json beside this file).
// Every answer of the stand-in is computed from the request and this configuration.

using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ControllerStub;

public sealed class Settings
{
    /// <summary>Highest API version served (the client asks for 4); higher versions in the Accept header get 406.</summary>
    public int MaxApiVersion { get; set; } = 4;

    /// <summary>How many distinct users may hold entitlements at once; the next one gets 402 from Authorize.</summary>
    public int UserLicenseLimit { get; set; } = 10;

    /// <summary>Create and serve a next CA (GetNextCaCertificate answers 404 otherwise).</summary>
    public bool NextCa { get; set; }

    public double ClaimsTokenMinutes { get; set; } = 60;
    public int EntitlementTokenMinutes { get; set; } = 60;
    public int VpnCertificateDays { get; set; } = 30;
    public int InactivityTimeoutMinutes { get; set; }
    public bool NetworkInactivityTimeoutEnabled { get; set; }
    public string? MessageOfTheDay { get; set; }

    /// <summary>User actions of a session (UserActions.cs): a client update, a password-expiry warning, a profile configuration.</summary>
    public ClientUpdateSettings? ClientUpdate { get; set; }
    public PasswordWarningSettings? PasswordWarning { get; set; }
    public System.Text.Json.Nodes.JsonObject? ProfileSettings { get; set; }

    /// <summary>Identity providers; the first one is the one in the printed profile link.</summary>
    public List<ProviderSettings> IdentityProviders { get; set; } = new();
    public List<UserSettings> Users { get; set; } = new();
    public List<SiteSettings> Sites { get; set; } = new();
    public List<OnDemandClaimSettings> OnDemandClaims { get; set; } = new();
    public List<DeviceScriptSettings> DeviceScripts { get; set; } = new();

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    public static Settings Load(string path)
    {
        var settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), Json) ?? throw new InvalidDataException("empty configuration");
        if (settings.IdentityProviders.Count == 0)
        {
            throw new InvalidDataException("configuration has no identity provider");
        }
        foreach (var provider in settings.IdentityProviders.Where(p => p.Id == Guid.Empty))
        {
            // A stable id derived from the name, so that links and remedies survive a restart.
            provider.Id = new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes("provider:" + provider.Name)));
        }
        foreach (var site in settings.Sites.Where(s => string.IsNullOrEmpty(s.Id)))
        {
            site.Id = new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes("site:" + site.Name))).ToString();
        }
        foreach (var user in settings.Users)
        {
            if (settings.IdentityProviders.All(p => p.Name != user.Provider))
            {
                throw new InvalidDataException($"user '{user.Username}' names unknown provider '{user.Provider}'");
            }
        }
        return settings;
    }

    public ProviderSettings? FindProvider(string? name) => IdentityProviders.FirstOrDefault(p => p.Name == name);

    public UserSettings? FindUser(string? provider, string? username) =>
        Users.FirstOrDefault(u => u.Provider == provider && string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));
}

public sealed class ProviderSettings
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";

    /// <summary>"Credentials", "Saml", "Oidc" (Idp.cs) and "Certificate" (UserCertificates.cs) are authenticated.</summary>
    public string Type { get; set; } = "Credentials";

    /// <summary>SAML: the IdP sign-in page (default: the stand-in IdP of this controller, Idp.cs).</summary>
    public string? RedirectUrl { get; set; }

    /// <summary>SAML: where the IdP posts the response, the client's local listener (default http://127.0.0.1:29001/saml).</summary>
    public string? AcsUrl { get; set; }
    public List<CertificatePrioritySettings>? CertificatePriorities { get; set; }
    public string? Issuer { get; set; }
    public string? ClientId { get; set; }
    public string? Scope { get; set; }
}

public sealed class CertificatePrioritySettings
{
    public string Name { get; set; } = "";
    public int Priority { get; set; }
}

public sealed class UserSettings
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";

    /// <summary>When set, the password changes to this one after the user's first sign-in (the client's next silent re-authentication is refused).</summary>
    public string? NextPassword { get; set; }

    /// <summary>Name of the identity provider the user belongs to.</summary>
    public string Provider { get; set; } = "";
    public List<string> Groups { get; set; } = new();

    /// <summary>Users of a certificate provider: the password of their PKCS#12 file, the PIN the client asks for (UserCertificates.cs).</summary>
    public string? Pin { get; set; }

    /// <summary>Base32 TOTP secret (RFC 6238, SHA-1, 6 digits, 30 s). When set, sign-in needs on-boarding with an OTP.</summary>
    public string? OtpSecret { get; set; }

    /// <summary>Second factor (Mfa.cs): "Totp" (the default when OtpSecret is set), "Push" or "Fido2". When set, sign-in needs on-boarding with it.</summary>
    public string? Mfa { get; set; }

    /// <summary>Push: how long the controller holds the request open for the approval.</summary>
    public int PushTimeoutSeconds { get; set; } = 30;
}

public sealed class SiteSettings
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public List<GatewaySettings> Gateways { get; set; } = new();
    public List<string> Routes { get; set; } = new();
    public List<string> ExcludedRoutes { get; set; } = new();

    /// <summary>Tunnel addresses: the n-th configured user gets network + 10 + n.</summary>
    public string? Ipv4Pool { get; set; }
    public string? Ipv6Pool { get; set; }
    public List<EntitlementSettings> Entitlements { get; set; } = new();

    public string? AllocateAddress(string? pool, int userIndex)
    {
        if (string.IsNullOrEmpty(pool))
        {
            return null;
        }
        var network = IPNetwork.Parse(pool);
        var bytes = network.BaseAddress.GetAddressBytes();
        var offset = 10 + userIndex;
        for (var i = bytes.Length - 1; i >= 0 && offset > 0; i--)
        {
            var sum = bytes[i] + offset;
            bytes[i] = (byte)(sum & 0xff);
            offset = sum >> 8;
        }
        var address = new IPAddress(bytes);
        if (!network.Contains(address))
        {
            throw new InvalidOperationException($"address pool {pool} of site '{Name}' is exhausted");
        }
        return address.ToString();
    }
}

public sealed class GatewaySettings
{
    public string Name { get; set; } = "";
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; }

    /// <summary>"tls", "dtls" or "quic".</summary>
    public string VpnProtocol { get; set; } = "tls";
    public int Weight { get; set; } = 100;
}

public sealed class EntitlementSettings
{
    public string Name { get; set; } = "";
    public List<string> PolicyNames { get; set; } = new();

    /// <summary>Granted to these users and to members of these groups.</summary>
    public List<string> Users { get; set; } = new();
    public List<string> Groups { get; set; } = new();

    public bool Grants(UserSettings user) =>
        Users.Contains(user.Username, StringComparer.OrdinalIgnoreCase) || Groups.Intersect(user.Groups).Any();
}

public sealed class OnDemandClaimSettings
{
    public string Name { get; set; } = "";
    public string Function { get; set; } = "";
    public string Argument { get; set; } = "";
}

public sealed class DeviceScriptSettings
{
    public string Name { get; set; } = "";
    public string Filename { get; set; } = "";

    /// <summary>The script text; served as UTF-8 bytes, its SHA-256 is the announced checksum.</summary>
    public string Content { get; set; } = "";
}
