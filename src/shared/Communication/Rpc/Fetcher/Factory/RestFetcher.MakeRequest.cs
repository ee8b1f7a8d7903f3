using System.IO;
using System.Threading.Tasks;
using Shared.Communication.Rest;
using Shared.Debug;
using Shared.Ssl.Exceptions;

namespace Shared.Communication.Rpc.Fetcher.Factory
{
    public partial class RestFetcher
    {
        /// <summary>
        ///     Runs a request on the current connection, connecting first if needed.
        ///     When the connection fails (I/O error), it reconnects and, if a fresh connection fails too,
        ///     fails over to the next resolved IP address until none is left or the connection is being reset.
        ///     HTTP errors and invalid certificates are not retried.
        /// </summary>
        private T MakeRequest<T>(Func<RestBase, T> request)
        {
            // The request delegate is synchronous, so the task has completed when it is returned.
            return MakeRequestAsync(restConnection => Task.FromResult(request(restConnection))).GetAwaiter().GetResult();
        }

        /// <inheritdoc cref="MakeRequest{T}" />
        private async Task<T> MakeRequestAsync<T>(Func<RestBase, Task<T>> request)
        {
            var connectedHere = false;
            while (true)
            {
                try
                {
                    if (_restConnection == null)
                    {
                        var firstAttempt = !connectedHere;
                        connectedHere = true;
                        if (firstAttempt)
                            Connect();
                        else
                            _restConnection = _rest.CreateRest(_validationCertificate, _spa, _overrideSrcIp);
                    }

                    return await request(_restConnection).ConfigureAwait(false);
                }
                catch (IOException e) when (e is not CertificateInvalidException)
                {
                    _restConnection?.Dispose();
                    _restConnection = null;
                    if (_resetting)
                        throw;

                    if (connectedHere)
                    {
                        _rest.NextIp();
                        if (!_rest.HasMoreIps())
                            throw;
                    }

                    Log.Warn($"REST request failed ({e.Message}), retrying on a new connection.");
                }
            }
        }
    }
}
