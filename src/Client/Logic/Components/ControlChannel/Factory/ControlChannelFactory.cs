using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel.Factory
{
    public class ControlChannelFactory : IControlChannelFactory
    {
        private readonly int _apiVersion;
        private readonly string _siteId;
        private readonly string _gatewayName;
        private readonly string _debugName;
        private readonly ITextMessageCommunicationFactory _communicationFactory;
        private readonly IRemedyConsumer _remedyConsumer;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly ClientAppSource _clientAppSource;
        private readonly LogPackageHandler _logPackageHandler;

        private ControlChannelReceiver? _controlChannelReceiver;
        private ControlChannelStatusProvider? _controlChannelStatusProvider;

        public ControlChannelFactory(int apiVersion, string siteId, string gatewayName, string debugName, ITextMessageCommunicationFactory communicationFactory, IRemedyConsumer remedyConsumer, ISiteStatusProvider statusProvider, ITokenProvider tokenProvider, ClientAppSource clientAppSource, LogPackageHandler logPackageHandler)
        {
            _apiVersion = apiVersion;
            _siteId = siteId;
            _gatewayName = gatewayName;
            _debugName = debugName;
            _communicationFactory = communicationFactory;
            _remedyConsumer = remedyConsumer;
            _siteStatusProvider = statusProvider;
            _tokenProvider = tokenProvider;
            _clientAppSource = clientAppSource;
            _logPackageHandler = logPackageHandler;
        }

        public IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic)
        {
            Log.Debug(_debugName.CreateCallerLog($"Create control channel to '{_gatewayName}'"));

            _controlChannelReceiver = new ControlChannelReceiver(_siteId, _gatewayName, _remedyConsumer, _tokenProvider, _clientAppSource, _logPackageHandler);
            var incomingRpcService = new ControlChannelClientRpcService(_controlChannelReceiver);
            var textCommunication = _communicationFactory.CreateTextMessageCommunication(_siteId);

            var jsonRpc = JsonRpcFactory.CreateJsonRpc(textCommunication, "ControlChannelRpc", incomingRpcService);
            var controlChannelClient = new ControlChannelClient(jsonRpc, _apiVersion, _debugName);
            jsonRpc.StartListening();

            _controlChannelStatusProvider = new ControlChannelStatusProvider(_siteId, _debugName, gatewayLogic, _siteStatusProvider);
            return controlChannelClient;
        }

        public void CleanUp()
        {
            _controlChannelStatusProvider!.Dispose();
        }
    }
}
