using Shared.Client.Logic.Components.Controller.Types;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Http;

namespace Shared.Client.Logic.Components.Controller.Factory
{
    /// <summary>
    /// Creates the REST client for one controller, API version and CA.
    /// </summary>
    public class ControllerFetcherFactory
    {
        /// <param name="caCert">CA certificate (PEM) the controller's TLS certificate must chain to; null on first contact.</param>
        public IControllerFetcher CreateControllerFetcher(int apiVersion, ControllerUrl controllerUrl, string overrideSrcIp, string caCert, int connectionTimeout)
        {
            var acceptHeader = new HttpAcceptHeader { Accept = ControllerRoutes.AcceptHeader(apiVersion) };
            var restFetcher = new MultiFetcherEndpoint(connectionTimeout).GetFetcher(controllerUrl, overrideSrcIp, caCert, acceptHeader);
            return new ControllerFetcher(restFetcher);
        }
    }
}
