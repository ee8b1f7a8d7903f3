using Shared.Base.Stream.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.Gateway
{
    /// <summary>
    /// Creates the control-channel logic of a site's gateway: its control channel runs through the VPN driver.
    /// </summary>
    public class GatewayLogicFactory : IGatewayLogicFactory
    {
        private readonly int _apiVersion;
        private readonly ITextMessageCommunicationFactory _communicationFactory;
        private readonly IRemedyConsumer _remedyConsumer;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly IDeviceClaimsHandler _deviceClaimsHandler;
        private readonly LogPackageHandler _logPackageHandler;

        public GatewayLogicFactory(int apiVersion, ITextMessageCommunicationFactory communicationFactory, IRemedyConsumer remedyConsumer,
            ISiteStatusProvider siteStatusProvider, ITokenProvider tokenProvider, IDeviceClaimsHandler deviceClaimsHandler, LogPackageHandler logPackageHandler)
        {
            _apiVersion = apiVersion;
            _communicationFactory = communicationFactory;
            _remedyConsumer = remedyConsumer;
            _siteStatusProvider = siteStatusProvider;
            _tokenProvider = tokenProvider;
            _deviceClaimsHandler = deviceClaimsHandler;
            _logPackageHandler = logPackageHandler;
        }

        public IGatewayLogic CreateGatewayLogic(string siteId, string gatewayId, string debugName, ClientAppSource clientAppSource)
        {
            var logName = $"{debugName}/{gatewayId}";
            var controlChannelFactory = new ControlChannelFactory(_apiVersion, siteId, gatewayId, logName, _communicationFactory,
                _remedyConsumer, _siteStatusProvider, _tokenProvider, clientAppSource, _logPackageHandler);
            return new GatewayLogic(siteId, gatewayId, logName, controlChannelFactory, _tokenProvider, _deviceClaimsHandler);
        }

        public int GetNumberOfGateways(string siteId)
        {
            return _tokenProvider.GetEntitlementToken(siteId)?.SiteInfo?.Gateways?.Count ?? 0;
        }
    }
}
