/*
 * Sends REST calls to one endpoint through a single open connection. Connect resolves the
 * endpoint's addresses and tries them in order until one connects; ResetConnection disposes the
 * connection and stops a Connect loop that is still running. Fetch splits a "method:path"
 * location, builds authorization and Accept headers, and sends the JSON request through
 * MakeRequest; UploadAsync posts a file the same way through MakeRequestAsync.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Resources;
using Shared.Client.Spa;
using Shared.Communication.Rest;
using Shared.Communication.Rest.Factory;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Http.Header;
using Shared.Http.Server;
using Shared.Ssl;
using Shared.Ssl.Exceptions;

namespace Shared.Communication.Rpc.Fetcher.Factory
{
    public partial class RestFetcher : IRestFetcher, IDisposable
    {
        private readonly JsonRestConnectionFactory _rest;
        private readonly string _validationCertificate;
        private readonly SpaConfig _spa;
        private readonly string _overrideSrcIp;
        private readonly HttpAcceptHeader _acceptHeader;

        private RestBase _restConnection;
        /// <summary>
        /// Set by ResetConnection and checked on every pass of the Connect loop.
        /// </summary>
        private bool _resetting;

        public RestFetcher(JsonRestConnectionFactory rest, string validationCertificate, SpaConfig spa, string overrideSrcIp, HttpAcceptHeader acceptHeader = null)
        {
            _rest = rest;
            _validationCertificate = validationCertificate;
            _spa = spa;
            _overrideSrcIp = overrideSrcIp;
            _acceptHeader = acceptHeader;
        }

        public void Connect()
        {
            // Clear a previous reset so it doesn't stop this attempt.
            _resetting = false;
            _rest.ResolveIps();
            while (_rest.HasMoreIps() && !_resetting)
            {
                try
                {
                    _restConnection = _rest.CreateRest(_validationCertificate, _spa, _overrideSrcIp);
                }
                catch (System.IO.IOException)
                {
                    // An IOException, including the InvalidOperationException that JsonRestFactory
                    // rewraps, moves on to the next address; the failure on the last address is
                    // rethrown.
                    _rest.NextIp();
                    if (!_rest.HasMoreIps())
                    {
                        throw;
                    }
                    continue;
                }
                break;
            }
            // Still null when the address list was empty or a reset ended the loop before any
            // connection was made.
            if (_restConnection == null)
            {
                throw new SslConnectException(DisplayMessages.CouldNotEstablishConnection);
            }
        }

        public void ResetConnection()
        {
            _resetting = true;
            _restConnection?.Dispose();
            _restConnection = null;
        }

        public void Dispose()
        {
            _restConnection?.Dispose();
            _restConnection = null;
        }

        public TReturnType Fetch<TReturnType, TParameterType>(string location, TParameterType inData, AuthorizationHeader header, int extraTimeout = 0)
            where TReturnType : new()
        {
            // Example: "get:/status" gives method GET and path "/status". The split is at the
            // first colon, so "post:/a:b" keeps "/a:b" as the path.
            GetMethodAndPath(location, out var method, out var path);
            var additionalHeaders = PrepareHeaders(header);
            var reply = MakeRequest(restConnection => restConnection.Request<TReturnType>(method, path, inData, additionalHeaders, extraTimeout));
            return reply.JsonObject;
        }

        public async Task UploadAsync(string uri, string filePath, AuthorizationHeader header)
        {
            var additionalHeaders = PrepareHeaders(header);
            await MakeRequestAsync(async restConnection =>
                {
                    await restConnection.UploadAsync(uri, filePath, additionalHeaders).ConfigureAwait(false);
                    // A null object lets the upload fit a helper that expects a result.
                    return (object)null;
                }).ConfigureAwait(false);
        }

        private HttpHeaderDictionary PrepareHeaders(AuthorizationHeader authHeader)
        {
            var additionalHeaders = new HttpHeaderDictionary();
            if (authHeader != null)
            {
                AddAuthorizationHeader(additionalHeaders, authHeader);
            }
            if (_acceptHeader != null)
            {
                AddAcceptHeader(additionalHeaders, _acceptHeader);
            }
            return additionalHeaders;
        }

        private static void GetMethodAndPath(string location, out HttpMethod method, out string path)
        {
            var pos = location.IndexOf(':');
            if (pos == -1)
            {
                // A location without a colon has no method part and is rejected.
                throw new FormatException("Must have a REST method in the location (method:path). '" + location + "'");
            }
            var methodString = location.Substring(0, pos).ToUpper();
            method = HttpRequestReader.MethodFromString(methodString);
            path = location.Substring(pos + 1);
        }

        private static void AddAuthorizationHeader(HttpHeaderDictionary headers, AuthorizationHeader header)
        {
            headers.Add("Authorization", header.Authorization);
        }
        private static void AddAcceptHeader(HttpHeaderDictionary headers, HttpAcceptHeader header)
        {
            headers.Add("Accept", header.Accept);
        }
    }
}
