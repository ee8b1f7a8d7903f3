using Shared.Base.Stream.Interfaces;

namespace Shared.Service.Interfaces
{
    /// <summary>
    /// Creates the listening server that headless clients (CLI) connect to.
    /// </summary>
    public interface IServiceServerCommunicationFactory
    {
        /// <summary>
        /// Returns the server, which ServiceListener starts.
        /// </summary>
        ICommunicationServer Create(string workingDirectory, bool restrictAccess);
    }
}
