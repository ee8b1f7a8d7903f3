using System.IO;
using Shared.Base.Stream.Interfaces;
using Shared.Service.Interfaces;
using Shared.Ssl.Server;

namespace Shared.Client.App.Platform
{
    /// <summary>
    /// Creates the Unix domain socket in the data folder that the configurator connects to; with restricted access
    /// only this machine's user that runs the service can reach it
    /// </summary>
    public class UnixSocketServerCommunicationFactory : IServiceServerCommunicationFactory
    {
        public const string SocketName = "service.sock";

        public ICommunicationServer Create(string workingDirectory, bool restrictAccess)
        {
            return new UnixSocketListener(Path.Combine(workingDirectory, SocketName), "HeadlessRpc", restrictAccess, false);
        }
    }
}
