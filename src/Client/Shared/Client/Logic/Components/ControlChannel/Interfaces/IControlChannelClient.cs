/*
 * Contract for a disposable control channel client that reports whether it is connected. Login and
 * token updates take claims, device claims and entitlement tokens and return a request handler for
 * checking the outcome later. Sending unreachable site names returns nothing to check.
 */
using System;
using System.Collections.Generic;

using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    public enum Connection
    {
        Disconnected,
        Connected
    }

    public delegate void ControlChannelClosedDelegate();

    public interface IControlChannelClient : IDisposable
    {
        Connection Connection { get; }

        IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken);
        IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken);
        void BeginSendUnreachableSites(IEnumerable<string> siteNames);
    }
}
