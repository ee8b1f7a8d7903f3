using System;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Holds the claims and entitlement tokens of one session, their validity and the gateway's token notifications.
/// </summary>
public class TokenProvider : ITokenProvider
{
    private readonly object _lock = new();
    private AuthenticationData? _authenticationData;
    private ClaimsToken? _claimsToken;
    private AuthorizationData? _authorizationData;
    private TokenValidity _claimsTokenValidity = TokenValidity.Valid;

    public event ClaimsTokenUpdated? OnClaimsTokenUpdated;
    public event EntitlementTokensUpdated? OnEntitlementTokensUpdated;
    public event Action? OnClaimsTokenExpired;

    /// <summary>
    /// The last authentication result; setting it makes its claims token the current one.
    /// </summary>
    public AuthenticationData? AuthenticationData
    {
        get => _authenticationData;
        set
        {
            _authenticationData = value;
            ClaimsToken = value?.ClaimsToken;
        }
    }

    public ClaimsToken? ClaimsToken
    {
        get => _claimsToken;
        set
        {
            _claimsToken = value;
            if (value == null)
            {
                return;
            }

            if (_authenticationData != null)
            {
                _authenticationData.ClaimsToken = value;
            }

            Log.Info($"Claims token updated [{value.Info}].");
            OnClaimsTokenUpdated?.Invoke(_authenticationData ?? new AuthenticationData { ClaimsToken = value });
        }
    }

    public AuthorizationData? AuthorizationData
    {
        get => _authorizationData;
        set
        {
            _authorizationData = value;
            if (value != null)
            {
                Log.Info($"Entitlement tokens updated ({value.Tokens?.Count ?? 0} sites).");
                RaiseEntitlementTokensUpdated(value);
            }
        }
    }

    public TokenValidity EntitlementTokensValidity { get; set; } = TokenValidity.Valid;

    public TokenValidity ClaimsTokenValidity
    {
        get => _claimsTokenValidity;
        set
        {
            var changed = _claimsTokenValidity != value;
            _claimsTokenValidity = value;
            if (changed && value == TokenValidity.Expired)
            {
                Log.Info("Claims token expired.");
                OnClaimsTokenExpired?.Invoke();
            }
        }
    }

    public (string debugName, string id, string hostname, string zipPath)? SendLogs { get; set; }

    /// <param name="site">site id or name</param>
    public EntitlementToken? GetEntitlementToken(string site)
    {
        return _authorizationData?.Tokens?.FirstOrDefault(token =>
            token.SiteInfo != null && (token.SiteInfo.Id == site || token.SiteInfo.Name == site));
    }

    /// <summary>
    /// Marks the claims token for a refresh if <paramref name="tokenId"/> is its id.
    /// </summary>
    public bool RefreshClaimsToken(string tokenId)
    {
        if (_claimsToken?.Info?.TokenId != tokenId)
        {
            return false;
        }

        ClaimsTokenValidity = TokenValidity.NeedsRefresh;
        return true;
    }

    /// <summary>
    /// A gateway reported that the token <paramref name="tokenId"/> ends in <paramref name="timeLeft"/> seconds
    /// (0: now): the claims token is refreshed (or, when ended, renewed); entitlement tokens are fetched again.
    /// </summary>
    /// <returns>whether the id belongs to one of the session's tokens</returns>
    public bool UpdateTokenId(string tokenId, int timeLeft)
    {
        lock (_lock)
        {
            if (tokenId != null && _claimsToken?.Info?.TokenId == tokenId)
            {
                Log.Info($"Claims token [{tokenId}] ends in {timeLeft} s.");
                ClaimsTokenValidity = timeLeft > 0 ? TokenValidity.NeedsRefresh : TokenValidity.Expired;
                return true;
            }

            if (tokenId != null && _authorizationData?.Tokens?.Any(token => token.TokenInfo?.TokenId == tokenId) == true)
            {
                Log.Info($"Entitlement token [{tokenId}] ends in {timeLeft} s.");
                EntitlementTokensValidity = timeLeft > 0 ? TokenValidity.Expiring : TokenValidity.Expired;
                return true;
            }
        }

        Log.Warn($"Token [{tokenId}] is not a token of this session.");
        return false;
    }

    public void CleanUp()
    {
        lock (_lock)
        {
            _authenticationData = null;
            _claimsToken = null;
            _authorizationData = null;
            _claimsTokenValidity = TokenValidity.Valid;
            EntitlementTokensValidity = TokenValidity.Valid;
            SendLogs = null;
        }
    }

    /// <summary>
    /// The gateways of an entitlement token were changed in place: tell the listeners.
    /// </summary>
    public void GatewaysUpdated()
    {
        if (_authorizationData != null)
        {
            RaiseEntitlementTokensUpdated(_authorizationData);
        }
    }

    private void RaiseEntitlementTokensUpdated(AuthorizationData authorizationData)
    {
        var handlers = OnEntitlementTokensUpdated;
        if (handlers == null)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                foreach (var handler in handlers.GetInvocationList().Cast<EntitlementTokensUpdated>())
                {
                    await handler(authorizationData).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                Log.Error($"Handling updated entitlement tokens failed: {e}");
            }
        });
    }
}
