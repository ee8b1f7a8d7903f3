/*
 * Holds authentication and authorization tokens with their validity. It raises events when the
 * claims token is updated, when entitlement tokens are updated and when the claims token expires.
 * It also offers per-site entitlement lookup, refresh and cleanup.
 */
using System;
using System.Threading.Tasks;

using Shared.Client.App;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

public delegate void ClaimsTokenUpdated(AuthenticationData authenticationData);

/// <summary>
/// Returns Task; when invoked directly as a multicast delegate, only the last handler's task is
/// returned.
/// </summary>
public delegate Task EntitlementTokensUpdated(AuthorizationData authorizationData);

public enum TokenValidity
{
    Valid,
    Expiring,
    Expired,
    NeedsRefresh
}

public interface ITokenProvider
{
    event ClaimsTokenUpdated OnClaimsTokenUpdated;

    event EntitlementTokensUpdated OnEntitlementTokensUpdated;

    event Action OnClaimsTokenExpired;

    AuthenticationData AuthenticationData { get; set; }

    ClaimsToken ClaimsToken { get; set; }

    AuthorizationData AuthorizationData { get; set; }

    TokenValidity EntitlementTokensValidity { get; set; }

    TokenValidity ClaimsTokenValidity { get; set; }

    (string debugName, string id, string hostname, string zipPath)? SendLogs { get; set; }

    EntitlementToken GetEntitlementToken(string site);

    bool RefreshClaimsToken(string tokenId);

    bool UpdateTokenId(string tokenId, int timeLeft);

    void CleanUp();

    void GatewaysUpdated();
}
