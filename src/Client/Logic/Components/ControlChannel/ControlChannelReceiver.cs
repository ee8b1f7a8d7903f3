using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelReceiver : IControlChannelRemedyEvents
    {
        private readonly ConsumableProperties _remedyProps;

        public ControlChannelReceiver(string siteId, string debugName, IRemedyConsumer remedyConsumer, ITokenProvider tokenProvider, ClientAppSource clientAppSource, LogPackageHandler logPackageHandler)
        {
            SiteId = siteId;
            DebugName = debugName;
            RemedyConsumer = remedyConsumer;
            TokenProvider = tokenProvider;
            ClientAppSource = clientAppSource;
            LogPackageHandler = logPackageHandler;
            _remedyProps = new ConsumableProperties
            {
            };
        }

        public void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay)
        {
            Log.Info($"Gateway config relay is received by '{DebugName}'. {gatewayConfigRelay}");
            var entitlementToken = TokenProvider.GetEntitlementToken(SiteId);
            if (entitlementToken == null)
            {
                Log.Warn(DebugName.CreateCallerLog($"Could not find entitlement for site with id '{SiteId}'"));
                return;
            }
            var gateways = entitlementToken.SiteInfo.Gateways;
            if (!gateways.Any())
            {
                Log.Warn(DebugName.CreateCallerLog($"No gateways found for site with id '{SiteId}'. Cannot process gateway config relay."));
                return;
            }
            var vpnProtocol = gateways.First().VpnProtocol;
            var updates = gatewayConfigRelay.Gateways;
            gateways.Clear();
            gateways.AddRange(updates.Select(gateway => new GatewayInfo
            {
                Host = gateway.Hostname,
                Name = gateway.Name,
                VpnProtocol = vpnProtocol,
                Weight = gateway.Weight
            }));
            TokenProvider.GatewaysUpdated();
        }
        public async Task HandleDisplayMessageAsync(RemedyDisplayMessage displayMessage)
        {
            Log.Info($"Display Message remedy action is received by '{DebugName}'. {displayMessage}");
            await RemedyConsumer.ConsumeAsync(displayMessage, _remedyProps);
        }
        public async Task HandleOtpAsync(RemedyOtp otp)
        {
            Log.Info($"OTP remedy action is received by '{DebugName}'. {otp}");
            await RemedyConsumer.ConsumeAsync(otp, _remedyProps);
        }

        public async Task HandleReasonAsync(RemedyReason reason)
        {
            Log.Info($"Reason remedy action is received by '{DebugName}'. {reason}");
            await RemedyConsumer.ConsumeAsync(reason, _remedyProps);
        }
        public async Task HandleEnterPasswordAsync(RemedyEnterPassword enterPassword)
        {
            Log.Info($"Password remedy action is received by '{DebugName}'. {enterPassword}");
            await RemedyConsumer.ConsumeAsync(enterPassword, _remedyProps);
        }

        public void HandleTokenRevocation(TokenRevocation tokenRevocation)
        {
            Log.Info($"Token revocation for [{tokenRevocation.TokenId}] is received by '{DebugName}'. Will update the token.");
            TokenProvider.UpdateTokenId(tokenRevocation.TokenId, tokenRevocation.TimeLeft);
        }

        public void HandleTokenRenewal(TokenRenewal tokenRenewal)
        {
            Log.Info($"Token renewal for [{tokenRenewal.TokenId}] is received by '{DebugName}'. Will update the token.");
            TokenProvider.UpdateTokenId(tokenRenewal.TokenId, tokenRenewal.TimeLeft);
        }

        public void HandleSessionRemoved(SessionRemoved reason)
        {
            var tokenId = TokenProvider.ClaimsToken.Info.TokenId;
            Log.Info($"Session removed for [{tokenId}] is received by '{DebugName}'. Will update the token if not logging out.");
            TokenProvider.UpdateTokenId(tokenId, 0);
        }
        public void HandleAppUpdate(AppsContract appsContract)
        {
            var entitlementToken = TokenProvider.GetEntitlementToken(SiteId);
            if (entitlementToken == null)
            {
                Log.Warn(DebugName.CreateCallerLog($"Could not find entitlement for site with id '{SiteId}'"));
                return;
            }
            var siteInfo = entitlementToken.SiteInfo;
            ClientAppSource.ClientApps = ClientAppParser.ParseSiteApps(siteInfo.Name, appsContract);
        }

        public void HandleSendLogs(string id, string hostname)
        {
            Log.Info($"Sends logs received by '{DebugName}'.");
            // Since vpnc's main thread is blocking, we execute this task on a different thread
            // to ensure it does not block the execution.
            Task.Run(async() =>
            {
                try
                {
                    var zipPath = await LogPackageHandler.SaveLogsAsync().ConfigureAwait(false);
                    TokenProvider.SendLogs = (DebugName, id, hostname, zipPath);
                }
                catch (Exception e)
                {
                    Log.Error(DebugName.CreateCallerLog($"Could not save the logs to send: {e.Message}"));
                }
            });
        }
         
        [field: System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)] private string SiteId { get; }
        [field: System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)] private string DebugName { get; }
        [field: System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)] private IRemedyConsumer RemedyConsumer { get; }
        [field: System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)] private ITokenProvider TokenProvider { get; }
        [field: System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)] private ClientAppSource ClientAppSource { get; }
        [field: System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)] private LogPackageHandler LogPackageHandler { get; }
    }
}
