using System.Collections.Generic;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Gateway.Types
{
    /// <summary>
    /// A site as deployed to the VPN driver (built from an entitlement token by SiteParser).
    /// </summary>
    public class Site
    {
        public Site(string name, string allocatedIpv4, string allocatedIpv6, List<Gateway> gateways,
            List<ConnectionBroker> connectionBrokers, bool entitlementBasedRouting, List<string> routes,
            List<string> excludedRoutes, SpaConfigWithMode spaConfigWithMode)
        {
            Name = name;
            AllocatedIpv4 = allocatedIpv4;
            AllocatedIpv6 = allocatedIpv6;
            Gateways = gateways;
            ConnectionBrokers = connectionBrokers;
            EntitlementBasedRouting = entitlementBasedRouting;
            Routes = routes;
            ExcludedRoutes = excludedRoutes;
            SpaConfigWithMode = spaConfigWithMode;
        }

        public string Name { get; }

        public string AllocatedIpv4 { get; }

        public string AllocatedIpv6 { get; }

        public List<Gateway> Gateways { get; }

        public List<ConnectionBroker> ConnectionBrokers { get; }

        public bool EntitlementBasedRouting { get; }

        public List<string> Routes { get; }

        public List<string> ExcludedRoutes { get; }

        public SpaConfigWithMode SpaConfigWithMode { get; }
    }
}
