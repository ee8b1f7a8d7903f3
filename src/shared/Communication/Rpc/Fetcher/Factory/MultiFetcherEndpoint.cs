/*
 * Chooses a REST fetcher for a controller URL: "http" and "https" URLs get a fetcher over a
 * connection factory for that URL, using the configured timeout and the built-in SPA settings when
 * the URL has none. Any other scheme throws FormatException.
 */
using System;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Communication.Rest.Factory;
using Shared.Http;

namespace Shared.Communication.Rpc.Fetcher.Factory
{
    public class MultiFetcherEndpoint
    {
        private int? _connectionTimeout;

        public MultiFetcherEndpoint(int? connectionTimeout = null)
        {
            _connectionTimeout = connectionTimeout;
        }
        public RestFetcher GetFetcher(ControllerUrl controllerUrl, string overrideSrcIp, string validationCertificate, HttpAcceptHeader acceptHeader = null)
        {
            switch (controllerUrl.Url.Scheme)
            {
                case "https":
                case "http":
                    var rest = new JsonRestConnectionFactory(controllerUrl.Url, _connectionTimeout);
                    return new RestFetcher(rest, validationCertificate, controllerUrl.Spa ?? Client.Spa.SpaConfig.BuiltIn(), overrideSrcIp, acceptHeader);
            }
            throw new FormatException("Illegal scheme: '" + controllerUrl.Url.Scheme + "'");
        }
    }
}
