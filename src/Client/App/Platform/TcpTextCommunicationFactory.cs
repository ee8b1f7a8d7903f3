using System;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Service.Interfaces;
using Shared.Ssl;

namespace Shared.Client.App.Platform
{
    /// <summary>
    /// Connects to the VPN driver process at its configured address, one JSON message a line
    /// </summary>
    public class TcpTextCommunicationFactory : ITextCommunicationFactory
    {
        private readonly Uri _address;

        public TcpTextCommunicationFactory(Uri address)
        {
            _address = address;
        }

        public ITextMessageCommunication Create()
        {
            var communication = new SocketCommunication(_address, null, "VpnDriver");
            communication.Connect();
            return new TextLineStreamToMessageCommunication(communication);
        }
    }
}
