using Shared.Base.Stream.Interfaces;

namespace Shared.Service.Interfaces
{
    /// <summary>
    /// Opens a new text message connection (e.g. to the VPN driver).
    /// </summary>
    public interface ITextCommunicationFactory
    {
        ITextMessageCommunication Create();
    }
}
