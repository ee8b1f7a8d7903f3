/*
 * Opens one connected REST client for a URL: it picks a plain socket for the "http" scheme and a
 * TLS socket for any other scheme, connects it to the given address, and wraps it in an HTTP
 * connection for the URL's host.
 */
using System;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Spa;
using Shared.Http;
using Shared.Http.Header;
using Shared.Ssl;
using Shared.Utility;

namespace Shared.Communication.Rest.Factory
{
    public static class JsonRestFactory
    {
        public static RestBase CreateJsonRest(Uri url, string validationCertificate, SpaConfig spa, string overrideSrcIp,
            int? connectionTimeout = null, string ipAddress = null)
        {
            try
            {
                ICommunication communication;
                if (url.Scheme == "http")
                {
                    communication = new SocketCommunication(url, connectionTimeout, "REST");
                }
                else
                {
                    // Any scheme other than exactly "http" takes this path, including "https".
                    communication = new SslSocket(url, validationCertificate, spa, overrideSrcIp,
                        connectionTimeout, "REST");
                }
                communication.Connect(ipAddress);

                var connection = new HttpConnection(communication, new HttpHostname(url.Host));
                return new RestBase(connection);
            }
            catch (InvalidOperationException e)
            {
                // Rewrapping as IOException lets callers that catch IOException, such as
                // RestFetcher.Connect, move on to the next address.
                throw new System.IO.IOException(e.Message, e);
            }
        }
    }
}
