using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway
{
    /// <summary>
    /// The session at one gateway of a site: opens the control channel, logs in with the claims, device claims and
    /// entitlement tokens, sends new tokens with update-tokens, and asks for new tokens when the gateway refuses them.
    /// </summary>
    public class GatewayLogic : IGatewayLogic
    {
        private readonly string _siteId;
        private readonly string _debugName;
        private readonly IControlChannelFactory _controlChannelFactory;
        private readonly ITokenProvider _tokenProvider;
        private readonly IDeviceClaimsHandler _deviceClaimsHandler;
        private readonly RetryTimer _retryTimer = new RetryTimerIncreasing(1.0f, 60.0f, RetryTimer.Behavior.Inactive);
        private readonly object _lock = new();

        private IControlChannelClient _client;
        private IControlChannelRequestHandler _request;
        private bool _loggedIn;
        private bool _tokensChanged;

        public GatewayLogic(string siteId, string gatewayName, string debugName, IControlChannelFactory controlChannelFactory,
            ITokenProvider tokenProvider, IDeviceClaimsHandler deviceClaimsHandler)
        {
            _siteId = siteId;
            GatewayName = gatewayName;
            _debugName = debugName;
            _controlChannelFactory = controlChannelFactory;
            _tokenProvider = tokenProvider;
            _deviceClaimsHandler = deviceClaimsHandler;

            _tokenProvider.OnClaimsTokenUpdated += HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;
            _deviceClaimsHandler.DeviceClaimsUpdated += HandleDeviceClaimsUpdated;
        }

        public bool IsConnected
        {
            get
            {
                lock (_lock)
                {
                    return _loggedIn && _client?.Connection == Connection.Connected;
                }
            }
        }

        public bool NeedsUpdate
        {
            get
            {
                lock (_lock)
                {
                    return _tokensChanged || _request != null;
                }
            }
        }

        public string GatewayName { get; }

        public void Process(Time currentTime)
        {
            lock (_lock)
            {
                if (_request != null)
                {
                    if (!_request.ResultCollected())
                    {
                        return;
                    }

                    CollectResult(currentTime);
                }

                if (_client?.Connection != Connection.Connected)
                {
                    CloseControlChannel();
                }

                if (!_loggedIn)
                {
                    if (_retryTimer.HasTimedOut(currentTime) || _tokensChanged)
                    {
                        BeginLogin(currentTime);
                    }

                    return;
                }

                if (_tokensChanged)
                {
                    _tokensChanged = false;
                    var entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);
                    _request = _client.BeginUpdateTokens(_tokenProvider.ClaimsToken, _deviceClaimsHandler.DeviceClaimsToken, entitlementToken);
                }
            }
        }

        public void ForceReconnect()
        {
            lock (_lock)
            {
                Log.Debug(_debugName.CreateCallerLog("Reconnecting the control channel."));
                CloseControlChannel();
                _retryTimer.Reset();
            }
        }

        public void NotifySitesUnreachableUpdated(IEnumerable<string> siteNames)
        {
            lock (_lock)
            {
                if (_loggedIn && _client?.Connection == Connection.Connected)
                {
                    _client.BeginSendUnreachableSites(siteNames);
                }
            }
        }

        public void Dispose()
        {
            _tokenProvider.OnClaimsTokenUpdated -= HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdatedAsync;
            _deviceClaimsHandler.DeviceClaimsUpdated -= HandleDeviceClaimsUpdated;
            lock (_lock)
            {
                CloseControlChannel();
            }
        }

        private void BeginLogin(Time currentTime)
        {
            var claimsToken = _tokenProvider.ClaimsToken;
            var entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);
            if (claimsToken == null || entitlementToken == null)
            {
                Log.Debug(_debugName.CreateCallerLog("No tokens to log in with yet."));
                return;
            }

            _retryTimer.RestartTimer(currentTime);
            _tokensChanged = false;
            try
            {
                _client ??= _controlChannelFactory.CreateControlChannelClient(this);
                _request = _client.BeginLogin(claimsToken, _deviceClaimsHandler.DeviceClaimsToken, entitlementToken);
            }
            catch (Exception e)
            {
                Log.Warn(_debugName.CreateCallerLog($"Could not open the control channel: {e.Message}"));
                CloseControlChannel();
            }
        }

        private void CollectResult(Time currentTime)
        {
            var request = _request;
            _request = null;
            try
            {
                var loggedIn = request.GetResult();
                if (loggedIn && !_loggedIn)
                {
                    Log.Info(_debugName.CreateCallerLog("Logged in to the gateway."));
                }

                _loggedIn = loggedIn;
                _retryTimer.Reset();
                return;
            }
            catch (NewClaimsTokenRequiredException e)
            {
                Log.Info(_debugName.CreateCallerLog($"Gateway requires a new claims token ({e.Message})."));
                _tokenProvider.RefreshClaimsToken(e.TokenId);
            }
            catch (NewEntitlementTokenRequiredException e)
            {
                Log.Info(_debugName.CreateCallerLog($"Gateway requires a new entitlement token ({e.Message})."));
                _tokenProvider.UpdateTokenId(e.TokenId, 0);
            }
            catch (Exception e)
            {
                Log.Warn(_debugName.CreateCallerLog($"Gateway request failed: {e.GetType().Name} {e.Message}"));
            }

            _loggedIn = false;
            _retryTimer.RestartTimer(currentTime);
        }

        private void CloseControlChannel()
        {
            if (_client == null)
            {
                return;
            }

            _client.Dispose();
            _client = null;
            _request = null;
            _loggedIn = false;
            _controlChannelFactory.CleanUp();
        }

        private void HandleClaimsTokenUpdated(AuthenticationData authenticationData)
        {
            lock (_lock)
            {
                _tokensChanged = true;
            }
        }

        private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
        {
            lock (_lock)
            {
                _tokensChanged = true;
            }

            return Task.CompletedTask;
        }

        private void HandleDeviceClaimsUpdated(DeviceClaimsToken deviceClaimsToken)
        {
            lock (_lock)
            {
                _tokensChanged = true;
            }
        }
    }
}
