using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Profiles
{
    /// <summary>
    /// Per-session details shown to the user: session state, entitlements and sites.
    /// Fed by the token provider (claims and entitlement tokens), the sites logic and suspend/resume.
    /// </summary>
    public class SessionDetailsHandler
    {
        private readonly object _lock = new();
        private List<Site> _sites = new();
        private List<SiteEntitlements> _siteEntitlements = new();

        public event System.Action OnWebStatusUpdated;

        public event System.Action OnSessionDetailsUpdated;

        /// <summary>
        /// Not raised by this handler yet: which sites act as fallback for unreachable sites is not known here.
        /// </summary>
        public event SitesUnreachableUpdatedDelegate OnSitesUnreachableUpdated;

        public SessionDetails SessionDetails { get; } = new();

        public List<SiteEntitlements> SiteEntitlements
        {
            get
            {
                lock (_lock)
                {
                    return _siteEntitlements.ToList();
                }
            }
        }

        public List<Site> Sites
        {
            get
            {
                lock (_lock)
                {
                    return _sites.ToList();
                }
            }
        }

        public void OnNewClaimsToken(AuthenticationData authenticationData)
        {
            Log.Debug("New claims token for the session details.");
            if (SessionDetails.State != SessionState.Suspended)
            {
                SessionDetails.State = SessionState.Active;
            }

            OnSessionDetailsUpdated?.Invoke();
        }

        public Task OnNewEntitlementTokensAsync(AuthorizationData authorizationData)
        {
            var siteEntitlements = authorizationData?.SiteEntitlements ?? new List<SiteEntitlements>();
            lock (_lock)
            {
                _siteEntitlements = siteEntitlements.ToList();
            }

            foreach (var siteEntitlement in siteEntitlements)
            {
                Log.Debug(siteEntitlement.ToEntitlementLogString());
            }

            if (SessionDetails.State != SessionState.Suspended)
            {
                SessionDetails.State = SessionState.Active;
            }

            OnSessionDetailsUpdated?.Invoke();
            return Task.CompletedTask;
        }

        public void OnClaimsTokenExpired()
        {
            Log.Debug("Claims token expired.");
            OnSessionDetailsUpdated?.Invoke();
        }

        public void OnPortalBannerShown()
        {
            SessionDetails.PortalBannerShown = true;
            OnWebStatusUpdated?.Invoke();
        }

        /// <summary>
        /// Takes the current sites; listeners are only told when something about the sites changed.
        /// </summary>
        public void UpdateSites(List<Site> sites)
        {
            sites ??= new List<Site>();
            lock (_lock)
            {
                if (SameSites(_sites, sites))
                {
                    return;
                }

                _sites = sites.ToList();
            }

            OnSessionDetailsUpdated?.Invoke();
        }

        public void Suspend(bool byPolicy)
        {
            SessionDetails.State = SessionState.Suspended;
            SessionDetails.SuspendedByPolicy = byPolicy;
            OnSessionDetailsUpdated?.Invoke();
            OnWebStatusUpdated?.Invoke();
        }

        public void Resume()
        {
            SessionDetails.State = SessionState.Active;
            SessionDetails.SuspendedByPolicy = false;
            OnSessionDetailsUpdated?.Invoke();
            OnWebStatusUpdated?.Invoke();
        }

        /// <summary>
        /// Forgets the details of the logged out session.
        /// </summary>
        public void CleanUp()
        {
            lock (_lock)
            {
                _sites = new List<Site>();
                _siteEntitlements = new List<SiteEntitlements>();
            }

            SessionDetails.State = SessionState.Idle;
            SessionDetails.SuspendedByPolicy = false;
            OnSessionDetailsUpdated?.Invoke();
        }

        /// <summary>
        /// The entitlements per site, as given to the UI and written into the log package.
        /// </summary>
        public List<object> GetEntitlementsContracts()
        {
            return SiteEntitlements.Cast<object>().ToList();
        }

        private static bool SameSites(List<Site> current, List<Site> sites)
        {
            if (current.Count != sites.Count)
            {
                return false;
            }

            for (var i = 0; i < current.Count; i++)
            {
                var a = current[i];
                var b = sites[i];
                if (a.Name != b.Name || a.Description != b.Description || a.EntitlementCount != b.EntitlementCount
                    || a.Connected != b.Connected || a.Unreachable != b.Unreachable || a.Gateway != b.Gateway
                    || a.TrafficMode != b.TrafficMode)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
