/*
 * Tracks one site's connection state from periodic status snapshots and owns at most one gateway
 * logic object for the gateway the site currently reports. Process first updates the derived state
 * (connected flag, traffic mode and the bookkeeping for unreachability). It then disposes the
 * gateway logic when the site is Down, or builds a new one through the factory when the reported
 * gateway name differs. Finally it lets the remaining gateway logic process the current time.
 * Changes to IsConnected are pushed into the site's ClientAppSource.
 */
using System;
using System.Collections.Generic;
using Shared.Vpn;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Vpn;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Sites
{
    public class SiteLogic
    {
        private readonly string _logId;
        private readonly IGatewayLogicFactory _gatewayLogicFactory;

        private TrafficMode _prevTrafficMode;
        private bool _isConnected;
        /// <summary>
        /// Set at the first disconnect that carries a VPN error and kept through later failures
        /// (??=); cleared only when the site reports Up, so the Unreachable hysteresis counts from
        /// the first failure.
        /// </summary>
        private DateTimeOffset? _disconnectedAt;

        /// <summary>
        /// Gateways that failed to connect with an error.
        /// Raw gateway names stored here.
        /// </summary>
        private readonly HashSet<string> _unreachableGateways;

        /// <summary>
        /// Time in seconds before a disconnected site may be marked unreachable.
        /// </summary>
        private const int SiteUnreachableHysteresis = 30;

        private IGatewayLogic _gatewayLogic;

        public SiteLogic(string siteId, IGatewayLogicFactory gatewayLogicFactory)
        {
            _logId = siteId;
            _gatewayLogicFactory = gatewayLogicFactory;

            ClientAppSource = new ClientAppSource(_logId);
            SiteInfo = new Types.SiteInfo(_logId);
            _prevTrafficMode = TrafficMode.None;
            _unreachableGateways = new HashSet<string>();
        }

        public Types.SiteInfo SiteInfo { get; }

        /// <summary>
        /// Actual connected traffic mode set by agent. May be set without the site being connected (mid connection).
        /// </summary>
        public TrafficMode TrafficMode { get; private set; }

        /// <summary>
        /// Is actually connected to a gateway.
        /// </summary>
        public bool IsConnected
        {
            get => _isConnected;
            private set
            {
                // Returning on no change means ClientAppSource.IsOnline is written only on a real
                // transition.
                if (_isConnected == value)
                {
                    return;
                }

                _isConnected = value;
                ClientAppSource.IsOnline = _isConnected;
            }
        }

        /// <summary>
        /// Whether all gateways have failed to connect. The hysteresis timer
        /// prevents premature marking.
        /// </summary>
        public bool Unreachable =>
            _disconnectedAt.HasValue &&
            (DateTimeOffset.UtcNow - _disconnectedAt.Value).TotalSeconds > SiteUnreachableHysteresis &&
            _unreachableGateways.Count >= _gatewayLogicFactory.GetNumberOfGateways(SiteInfo.SiteId);

        public readonly ClientAppSource ClientAppSource;

        /// <summary>
        /// SitesLogic skips an Up site for which this is false; a disconnected site always asks to
        /// be processed.
        /// </summary>
        public bool NeedsUpdate => IsConnected is false || _gatewayLogic?.NeedsUpdate == true;

        public void NotifySitesUnreachableUpdated(IEnumerable<string> siteNames)
        {
            // Dropped when no gateway logic exists, for example while the site is Down.
            _gatewayLogic?.NotifySitesUnreachableUpdated(siteNames);
        }

        public void Dispose()
        {
            // With no gateway logic this returns early, so the ClientAppSource is not cleared in
            // that case.
            if (_gatewayLogic == null)
            {
                return;
            }

            Log.Debug(_logId.CreateCallerLog("Disposing gatewayLogic"));
            ClientAppSource.Clear();
            _gatewayLogic.Dispose();
            _gatewayLogic = null;
        }

        public void Process(SiteStatus siteStatus, Time currentTime)
        {
            // Status is derived before the gateway switch, so IsConnected reflects the gateway
            // logic as it stood before this call. A gateway logic created below counts only on the
            // next Process.
            UpdateSiteStatus(siteStatus);

            switch (siteStatus.SiteState)
            {
                // Down drops the gateway logic and returns, so nothing is processed for this
                // cycle.
                case SiteState.Down:
                    _gatewayLogic?.Dispose();
                    _gatewayLogic = null;
                    return;
                case SiteState.Disconnected:
                case SiteState.Up:
                    // A gateway change, e.g. status moving from gateway "a" to "b", disposes the
                    // old logic and creates a new one.
                    if (_gatewayLogic == null || siteStatus.GatewayName != _gatewayLogic.GatewayName)
                    {
                        Log.Debug(_logId.CreateCallerLog("Connecting to gateway"));
                        ConnectGateway(siteStatus.GatewayName);
                    }

                    break;
            }

            // Runs for Disconnected and Up, and for any other state if a gateway logic already
            // exists.
            _gatewayLogic?.Process(currentTime);
        }

        private void UpdateSiteStatus(SiteStatus siteStatus)
        {
            // Connected needs both the site reporting Up and the gateway logic reporting
            // connected.
            IsConnected = siteStatus.SiteState == SiteState.Up && _gatewayLogic?.IsConnected == true;

            TrafficMode = MapTrafficMode(siteStatus.NatMode);
            // Logs only a non-None mode that differs from the last logged one. None leaves
            // _prevTrafficMode alone, so Relay, None, Relay logs once.
            if (TrafficMode != TrafficMode.None && TrafficMode != _prevTrafficMode)
            {
                _prevTrafficMode = TrafficMode;
                Log.Info(_logId.CreateCallerLog($"Using traffic mode {TrafficMode}"));
            }

            switch (siteStatus.SiteState)
            {
                case SiteState.Disconnected:
                    // A disconnect with no VPN error, or with no gateway name, does not start the
                    // hysteresis or count a gateway.
                    if (siteStatus.VpnErrorCode == VpnErrorCode.None ||
                        string.IsNullOrEmpty(siteStatus.GatewayName))
                    {
                        break;
                    }

                    _disconnectedAt ??= DateTimeOffset.UtcNow;
                    // The set counts each failing gateway name once. E.g. with 2 gateways,
                    // Unreachable needs both names here and more than 30 s since _disconnectedAt.
                    _unreachableGateways.Add(siteStatus.GatewayName);
                    break;
                case SiteState.Up:
                    // Up resets both the hysteresis start and the set of failed gateways.
                    _disconnectedAt = null;
                    _unreachableGateways.Clear();
                    break;
            }
        }

        private static TrafficMode MapTrafficMode(string natMode)
        {
            // Null or empty gives None. Matching ignores case, so "RELAY" maps to Relay, and any
            // unknown text also maps to None.
            if (string.IsNullOrEmpty(natMode))
            {
                return TrafficMode.None;
            }

            return natMode.ToLowerInvariant() switch
            {
                "direct" => TrafficMode.Direct,
                "direct-via-natt" => TrafficMode.DirectNatTraversal,
                "relay" => TrafficMode.Relay,
                _ => TrafficMode.None
            };
        }

        private void ConnectGateway(string gatewayId)
        {
            // Disposing first keeps at most one live gateway logic per site.
            _gatewayLogic?.Dispose();
            // SiteInfo records the new gateway name before the gateway logic is created for it.
            SiteInfo.GatewayName = gatewayId;
            _gatewayLogic = _gatewayLogicFactory.CreateGatewayLogic(SiteInfo.SiteId, gatewayId, _logId, ClientAppSource);
        }
    }
}
