/*
 * Per-gateway connection logic, driven by Process with the current time. It reports connection
 * state, update need and gateway name, and supports a forced reconnect and notices about
 * unreachable sites. The factory builds one from a site, a gateway, a debug name and an app
 * source, and gives the number of gateways for a site.
 */
using System;
using System.Collections.Generic;

using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Gateway.Types;

namespace Shared.Client.Logic.Components.Gateway.Interfaces
{
    public interface IGatewayLogic : IDisposable
    {
        bool IsConnected { get; }
        bool NeedsUpdate { get; }
        string GatewayName { get; }
        void Process(Time currentTime);
        void ForceReconnect();
        void NotifySitesUnreachableUpdated(IEnumerable<string> siteNames);
    }

    public interface IGatewayLogicFactory
    {
        IGatewayLogic CreateGatewayLogic(string siteId, string gatewayId, string debugName, ClientAppSource clientAppSource);
        int GetNumberOfGateways(string siteId);
    }
}
