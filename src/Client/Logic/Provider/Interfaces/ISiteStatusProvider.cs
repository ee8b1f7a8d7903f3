/*
 * Tracks site configuration and gateway state: config update and disconnect events, proxy and
 * tamper-proofing settings, suspension, and queries on prerequisites and gateway login.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;

using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Provider.Interfaces;

public delegate void SiteConfigUpdated(SiteConfig siteConfig);

public delegate void VpndConnectedDelegate(string siteId);

public delegate void VpndDisconnectedDelegate(string siteId);

public interface ISiteStatusProvider : IDisposable
{
    event SiteConfigUpdated OnSiteConfigUpdated;

    event VpndDisconnectedDelegate OnVpndDisconnected;

    SiteConfig SiteConfig { get; }

    /// <summary>
    /// Write-only: sites are pushed in, while readers use SiteConfig and the events.
    /// </summary>
    Sites Sites { set; }

    bool TamperProofing { get; }

    string ProxyAutoConfigUrl { get; }

    bool ProxyAutoConfigPersist { get; }

    bool Suspended { get; }

    void SetAllSitesDisconnected();

    List<DisconnectedGateway> PopDisconnectedSites();

    bool ArePrerequisitesFulfilled();

    bool IsLoggedInToGateway(string gatewayName);
}
