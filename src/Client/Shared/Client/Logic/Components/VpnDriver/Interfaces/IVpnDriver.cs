using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// <summary>
/// Drivers also carry control channel communication and must be disposed. LogExtraInfo is the only
/// member with a default body, so implementers may leave it out.
/// </summary>
public interface IVpnDriver : IDisposable, IVpnDriverControlChannelCommunication {
    public event SiteStatusChangedDelegate OnSiteStatusChanged;
    public event ErrorDelegate OnError;
    public event NetworkIdleStatusDelegate OnNetworkIdleStatus;
    public bool OutOfSync { get; }

    /// <summary>
    /// Can be used to log extra information on when an action happens or simply for debugging purpose, nothing will happen for drivers that don't override it.
    /// </summary>
    public void LogExtraInfo() {
        // not part of responsibility of this class
    }

    public string DriverName { get; }

    public void Connect();
    public void Close();
    public void UnDeploy();
    public void SynchronizeSiteConfig(SiteConfig siteConfig);
    public void SetLogLevel(LogLevel logLevel);
    public void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites);
}
