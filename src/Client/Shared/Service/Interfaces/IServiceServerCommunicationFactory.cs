using Shared.Base.Stream.Interfaces;

namespace Shared.Service.Interfaces
{
    /// <summary>
    /// Creates the listening server that headless clients (CLI) connect to.
    /// </summary>
    public interface IServiceServerCommunicationFactory
    {
        /// <summary>
        /// Returns a server that is already listening.
        /// </summary>
        ICommunicationServer Create(string workingDirectory, bool restrictAccess);
    }
}
