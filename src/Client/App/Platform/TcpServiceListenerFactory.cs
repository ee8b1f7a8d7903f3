using Shared.Client.Logic.Factory;
using Shared.Client.Service;

namespace Shared.Client.App.Platform
{
    /// <summary>
    /// Creates the websocket listener on this machine's loopback that the UI program connects to
    /// </summary>
    public class TcpServiceListenerFactory : IServiceListenerFactory
    {
        private readonly EmpowerLiveAppFactory _empowerLiveAppFactory;
        private readonly int _port;
        private readonly string _uiAuthToken;

        public TcpServiceListenerFactory(EmpowerLiveAppFactory empowerLiveAppFactory, int port, string uiAuthToken)
        {
            _empowerLiveAppFactory = empowerLiveAppFactory;
            _port = port;
            _uiAuthToken = uiAuthToken;
        }

        public IServiceListener CreateServiceListener()
        {
            return new TcpServiceListener(_empowerLiveAppFactory, _port, App.DefaultQuitOnConnectionLost, _uiAuthToken);
        }
    }
}
