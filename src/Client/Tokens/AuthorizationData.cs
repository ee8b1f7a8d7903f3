using System.Collections.Generic;
using System.Text.Json.Serialization;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// Controller answer to an authorization: the entitlement tokens (one per site) and the settings that come with them.
/// </summary>
public class AuthorizationData
{
    /// <summary>Optional new claims token carrying updated claim values.</summary>
    [JsonPropertyName("claimsToken")]
    public ClaimsToken ClaimsToken { get; set; }

    [JsonPropertyName("tokens")]
    public List<EntitlementToken> Tokens { get; set; } = new List<EntitlementToken>();

    [JsonPropertyName("siteEntitlements")]
    public List<SiteEntitlements> SiteEntitlements { get; set; } = new List<SiteEntitlements>();

    [JsonPropertyName("clientSettings")]
    public ControllerDefinedClientSettings ClientSettings { get; set; }

    [JsonPropertyName("profileSettings")]
    public ProfileSettingsContract ProfileSettings { get; set; }

    [JsonPropertyName("clientUpdateUrl")]
    public string ClientUpdateUrl { get; set; }

    [JsonPropertyName("forceClientUpdate")]
    public bool ForceClientUpdate { get; set; }

    [JsonPropertyName("helpUrl")]
    public string HelpUrl { get; set; }

    [JsonPropertyName("messageOfTheDay")]
    public string MessageOfTheDay { get; set; }

    [JsonPropertyName("proxyAutoConfigUrl")]
    public string ProxyAutoConfigUrl { get; set; }

    [JsonPropertyName("proxyAutoConfigPersist")]
    public bool ProxyAutoConfigPersist { get; set; }

    [JsonPropertyName("ringfenceRules")]
    public List<string> RingfenceRules { get; set; }

    [JsonPropertyName("trustedNetworkCheckDnsSuffix")]
    public string TrustedNetworkCheckDnsSuffix { get; set; }
}
