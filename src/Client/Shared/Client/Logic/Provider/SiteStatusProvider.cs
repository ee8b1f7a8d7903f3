using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Turns the session's entitlement tokens into the <see cref="SiteConfig"/> for the VPN driver and keeps the site
/// statuses the driver reports (site name → status), the gateways to disconnect and the suspend state.
/// </summary>
public class SiteStatusProvider : ISiteStatusProvider
{
    private const string SpaModeNone = "none";
    private const string SpaModeUdpTcp = "udp-tcp";

    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly object _lock = new();
    private readonly List<DisconnectedGateway> _disconnectedGateways = new();
    private Sites _sites = new();
    private bool _sitesChanged;

    public event SiteConfigUpdated? OnSiteConfigUpdated;
    public event VpndDisconnectedDelegate? OnVpndDisconnected;

    public SiteStatusProvider(ITokenProvider tokenProvider, ICertificateProvider certificateProvider)
    {
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;
    }

    public SiteConfig? SiteConfig { get; private set; }

    /// <summary>
    /// New site statuses from the VPN driver.
    /// </summary>
    public Sites Sites
    {
        set
        {
            var lost = new List<string>();
            lock (_lock)
            {
                var previous = _sites;
                _sites = value ?? new Sites();
                _sitesChanged = true;
                foreach (var (siteName, status) in previous.Statuses)
                {
                    if (status.SiteState == SiteState.Up &&
                        (!_sites.Statuses.TryGetValue(siteName, out var current) || current.SiteState is SiteState.Disconnected or SiteState.Down))
                    {
                        lost.Add(siteName);
                    }
                }
            }

            foreach (var siteName in lost)
            {
                Log.Info($"VPN driver lost the connection to site '{siteName}'.");
                OnVpndDisconnected?.Invoke(siteName);
            }
        }
    }

    public bool TamperProofing => throw new NotImplementedException("The controller setting for tamper proofing is not known.");

    public string? ProxyAutoConfigUrl => _tokenProvider.AuthorizationData?.ProxyAutoConfigUrl;

    public bool ProxyAutoConfigPersist => _tokenProvider.AuthorizationData?.ProxyAutoConfigPersist ?? false;

    public bool Suspended { get; set; }

    public void SetAllSitesDisconnected()
    {
        var statuses = new Dictionary<string, SiteStatus>();
        lock (_lock)
        {
            foreach (var (siteName, status) in _sites.Statuses)
            {
                statuses[siteName] = new SiteStatus
                {
                    GatewayName = status.GatewayName,
                    NatMode = status.NatMode,
                    SiteState = SiteState.Disconnected,
                    VpnErrorCode = status.VpnErrorCode,
                    Status = status.Status,
                    Host = status.Host,
                    Ip = status.Ip
                };
            }
        }

        Sites = new Sites(statuses);
    }

    public List<DisconnectedGateway> PopDisconnectedSites()
    {
        lock (_lock)
        {
            var result = _disconnectedGateways.ToList();
            _disconnectedGateways.Clear();
            return result;
        }
    }

    /// <summary>
    /// The driver may connect: not suspended, a usable claims token and a VPN certificate.
    /// </summary>
    public bool ArePrerequisitesFulfilled()
    {
        return !Suspended &&
               _tokenProvider.ClaimsToken != null &&
               _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired &&
               !string.IsNullOrEmpty(_certificateProvider.VpnCertificate);
    }

    public bool IsLoggedInToGateway(string gatewayName)
    {
        lock (_lock)
        {
            return _sites.Statuses.Values.Any(status =>
                status.GatewayName == gatewayName && status.SiteState is SiteState.Connected or SiteState.Up);
        }
    }

    /// <returns>whether the statuses changed since the last call</returns>
    public bool GetSitesOnChange(out Sites sites)
    {
        lock (_lock)
        {
            sites = _sites;
            var changed = _sitesChanged;
            _sitesChanged = false;
            return changed;
        }
    }

    /// <summary>
    /// Builds the site configuration from the current entitlement tokens and tells the listeners.
    /// </summary>
    public void UpdateSiteConfig()
    {
        var tokens = _tokenProvider.AuthorizationData?.Tokens ?? new List<EntitlementToken>();
        var sites = tokens
            .Where(token => token?.SiteInfo != null)
            .Select(token => SiteParser.CreateSite(token, CreateSpaConfig(token)))
            .ToList();
        var siteConfig = new SiteConfig(sites);

        lock (_lock)
        {
            foreach (var (siteName, status) in _sites.Statuses)
            {
                if (string.IsNullOrEmpty(status.GatewayName) || status.SiteState is SiteState.Disconnected)
                {
                    continue;
                }

                var site = sites.Find(s => s.Name == siteName);
                if (site == null || site.Gateways.All(gateway => gateway.Name != status.GatewayName))
                {
                    _disconnectedGateways.Add(new DisconnectedGateway(siteName, status.GatewayName));
                }
            }

            SiteConfig = siteConfig;
        }

        Log.Debug($"Site config updated: {siteConfig}");
        OnSiteConfigUpdated?.Invoke(siteConfig);
    }

    private SpaConfigWithMode CreateSpaConfig(EntitlementToken token)
    {
        var spa = _certificateProvider.GetSpa(token);
        return new SpaConfigWithMode
        {
            Name = spa.Name,
            Key = spa.Key,
            Mode = string.IsNullOrEmpty(spa.Key) ? SpaModeNone : SpaModeUdpTcp
        };
    }

    private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
    {
        UpdateSiteConfig();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdatedAsync;
    }
}
