/*
 * Declares delegate types for VPN driver and site callbacks, plus the control-channel contract: a
 * connected flag, connection, message and error events, and a send method that takes a message
 * contract.
 */
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

public delegate void ConnectionChangedDelegate(bool connected);

/// <summary>
/// The message arrives as object, so handlers must test its runtime type.
/// </summary>
public delegate void ControlChannelMessageReceivedDelegate(string siteId, object message);

public delegate void ControlChannelErrorReceivedDelegate(string siteId);

public delegate void ErrorDelegate(VpnErrorCode code, string message);

/// <summary>
/// Idle time arrives as unsigned seconds, so it cannot be negative.
/// </summary>
public delegate void NetworkIdleStatusDelegate(uint secondsIdle);

public delegate void SiteStatusChangedDelegate(Sites.Types.Sites sites, string ip4, string ip6);

public delegate void CommunicationStatusChangedDelegate(VpnDriverCommunicationStatus status);

public interface IVpnDriverControlChannelCommunication
{
    bool Connected { get; }

    event ConnectionChangedDelegate OnConnectionChanged;

    event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;

    event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

    void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract);
}
