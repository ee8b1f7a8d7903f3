using System.IO;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Factory;

public class VpnDriverTextCommunicationFactory(IVpnDriverControlChannelCommunication vpnDriverControlChannel) : ITextMessageCommunicationFactory
{
    public ITextMessageCommunication CreateTextMessageCommunication(string id)
    {
        if (vpnDriverControlChannel.Connected == false)
        {
            throw new IOException("VPN driver is not reachable.");
        }
        return new VpnDriverControlChannel(vpnDriverControlChannel, id);
    }
}
