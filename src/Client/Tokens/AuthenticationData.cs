using System.Collections.Generic;
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;

namespace Shared.Client.Tokens;

/// <summary>
/// Controller answer to an authentication: the claims token and what the client must do with it.
/// </summary>
public class AuthenticationData
{
    [JsonPropertyName("claimsToken")]
    public ClaimsToken ClaimsToken { get; set; }

    [JsonPropertyName("onBoardingCookie")]
    public string OnBoardingCookie { get; set; }

    [JsonPropertyName("onDemandClaims")]
    public List<OnDemandClaimContract> OnDemandClaims { get; set; }

    [JsonPropertyName("deviceScriptChecksums")]
    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; set; }

    [JsonPropertyName("passwordWarning")]
    public PasswordWarningContract PasswordWarning { get; set; }

    [JsonPropertyName("inactivityTimeoutMinutes")]
    public int InactivityTimeoutMinutes { get; set; }

    [JsonPropertyName("networkInactivityTimeoutEnabled")]
    public bool NetworkInactivityTimeoutEnabled { get; set; }
}
