/*
 * Sends login, token-update and unreachable-sites requests to the gateway over a JSON-RPC
 * connection, and reports each outcome through a request handler as either success or a mapped
 * exception. Each public Begin method fills a contract. BeginRequest then stamps the API version
 * on it, starts the call with a timeout token, and hands the result to the handler from a
 * continuation on the default scheduler. BeginLogin and BeginUpdateTokens store token ids, and the
 * error mapping reads them later to tag token exceptions. Connection starts as Connected and
 * becomes Disconnected when the RPC's Disconnected event fires or when Dispose runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Communication;
using Shared.Communication.Rpc;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Debug;
using Shared.Extensions;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelClient : IControlChannelClient
    {
        /// <summary>
        /// ConvertFromErrorCode casts the RPC error code straight to this enum, so these values
        /// must equal the gateway's numeric codes; any other number reaches the default case.
        /// </summary>
        private enum ControlChannelErrorCodes
        {
            NoSession = 0,
            ServerError = 1,
            InvalidMessage = 2,
            ClaimsTokenInvalid = 3,
            EntitlementTokenInvalid = 4,
            ClaimsTokenExpired = 5,
            EntitlementTokenExpired = 6,
            EntitlementTokenRevoked = 7,
            ClaimsTokenRevoked = 8,
            UntrustedClaimsTokenInvalid = 9,
        }

        private readonly JsonRpc _rpc;
        private readonly int _apiVersion;
        private readonly string _debugName;
        /// <summary>
        /// Ids of the tokens last sent. They are read in the continuation when a token error is
        /// mapped, so the exception can name the token involved.
        /// </summary>
        private string _claimsTokenId;
        private string _entitlementTokenId;

        public ControlChannelClient(JsonRpc rpc, int apiVersion, string debugName)
        {
            // The connection is taken as already open when the client is built.
            Connection = Interfaces.Connection.Connected;
            _apiVersion = apiVersion;
            _debugName = debugName;
            _rpc = rpc;

            // The subscription keeps Connection in step with the RPC until Dispose removes it.
            _rpc.Disconnected += HandleDisconnect;
        }

        public Interfaces.Connection Connection { get; private set; }

        public void Dispose()
        {
            // The handler is unsubscribed before disposal so the RPC cannot raise it during
            // Dispose. It is then called directly with null arguments, which sets Disconnected
            // without logging a reason.
            _rpc.Disconnected -= HandleDisconnect;
            _rpc.Dispose();

            HandleDisconnect(null, null);
        }

        public IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken)
        {
            Log.Debug(_debugName.CreateCallerLog($"Begin login request with '{claimsToken.Info.TokenId}'."));
            // The ids are stored before the request starts so that an error from this very login
            // is tagged with them.
            _claimsTokenId = claimsToken.Info.TokenId;
            _entitlementTokenId = entitlementToken.TokenInfo.TokenId;

            var data = new AuthTokenContract
            {
                ClaimsToken = claimsToken.Token,
                UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
                EntitlementToken = entitlementToken.Raw
            };

            return BeginRequest<bool>("login", data);
        }

        public IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken)
        {
            Log.Debug(_debugName.CreateCallerLog("Begin update-tokens request."));
            // A null token leaves the previously stored id in place, so later errors still name
            // the last token of that kind that was sent.
            if (claimsToken != null)
            {
                _claimsTokenId = claimsToken.Info.TokenId;
            }
            if (entitlementToken != null)
            {
                _entitlementTokenId = entitlementToken.TokenInfo.TokenId;
            }

            // Each token passed as null becomes a null field in the contract.
            var data = new AuthTokenContract
            {
                ClaimsToken = claimsToken?.Token,
                UntrustedClaimsToken = deviceClaimsToken == null ? null : TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
                EntitlementToken = entitlementToken?.Raw,
            };

            return BeginRequest<bool>("update-tokens", data);
        }

        public void BeginSendUnreachableSites(IEnumerable<string> siteNames)
        {
            Log.Debug(_debugName.CreateCallerLog("Begin send unreachable sites request."));

            var data = new UnreachableSitesContract
            {
                Sites = siteNames
            };
            // The handler is not returned, so callers cannot observe the outcome of this request.
            BeginRequest<bool>("unreachable-sites", data);
        }

        /// <summary>
        /// T only types the RPC result. The handler always gets an AsyncRequestResult&lt;bool&gt;,
        /// which is true only when the call ended without fault or cancellation.
        /// </summary>
        private ControlChannelRequestHandler BeginRequest<T>(string method, IGatewayContract data)
        {
            // The version is written onto the caller's contract object itself.
            data.Version = _apiVersion;
            var handler = new ControlChannelRequestHandler(_debugName);

            // The timeout source is disposed in the continuation once the call ends, whatever the
            // outcome.
            var requestCancellationSource = CommunicationHelper.GetTimeoutTokenSource();
            // The continuation is passed CancellationToken.None, so it runs even when the request
            // token fires.
            _ = _rpc.InvokeWithParameterObjectAsync<T>(method, data, requestCancellationSource.Token)
                .ContinueWith(task =>
                {
                    requestCancellationSource.Dispose();
                    Log.Debug(_debugName.CreateCallerLog($"Request '{method}' completed."));

                    if (task.IsFaulted)
                    {
                        // The task's AggregateException is unwrapped so the type switch in
                        // ConvertFromErrorCode sees the actual RPC exception.
                        var exception = task.Exception.InnerException ?? task.Exception;
                        handler.CreateRequest().Invoke(new AsyncRequestResult<bool>(false, ConvertFromErrorCode(exception)), method);
                    }
                    else if (task.IsCanceled)
                    {
                        // A cancelled call is reported as an IOException, the same as a lost
                        // connection.
                        handler.CreateRequest().Invoke(new AsyncRequestResult<bool>(false, new IOException()), method);
                    }
                    else
                    {
                        handler.CreateRequest().Invoke(new AsyncRequestResult<bool>(true, null), method);
                    }
                }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);

            return handler;
        }

        /// <summary>
        /// Only RPC error exceptions are translated by code; a lost connection becomes an
        /// IOException and any other exception passes through unchanged. For example, a
        /// RemoteInvocationException with ErrorCode 5 maps to ClaimsTokenExpired and yields a
        /// NewClaimsTokenRequiredException carrying the stored claims token id.
        /// </summary>
        private Exception ConvertFromErrorCode(Exception e)
        {
            return e switch
            {
                RpcException error => ConvertFromErrorCode((ControlChannelErrorCodes)error.RpcError.Code, error),
                RemoteInvocationException error => ConvertFromErrorCode((ControlChannelErrorCodes)error.ErrorCode, error),
                ConnectionLostException => new IOException(),
                _ => e,
            };
        }

        private Exception ConvertFromErrorCode(ControlChannelErrorCodes code, Exception e)
        {
            // Revoked and expired claims tokens share one exception, and all three entitlement
            // token failures share another.
            switch (code)
            {
                case ControlChannelErrorCodes.NoSession:
                    return new SessionNotFoundException();
                case ControlChannelErrorCodes.ClaimsTokenInvalid:
                    return new ClaimsTokenInvalidException(code.ToString(), e, _claimsTokenId);
                case ControlChannelErrorCodes.ClaimsTokenRevoked:
                case ControlChannelErrorCodes.ClaimsTokenExpired:
                    return new NewClaimsTokenRequiredException(code.ToString(), e, _claimsTokenId);
                case ControlChannelErrorCodes.EntitlementTokenInvalid:
                case ControlChannelErrorCodes.EntitlementTokenRevoked:
                case ControlChannelErrorCodes.EntitlementTokenExpired:
                    return new NewEntitlementTokenRequiredException(code.ToString(), e, _entitlementTokenId);
                case ControlChannelErrorCodes.UntrustedClaimsTokenInvalid:
                    Log.Warn(_debugName.CreateCallerLog("Gateway did not accept the device claims."));
                    return new InvalidDeviceClaimsException(code.ToString(), e);
                case ControlChannelErrorCodes.ServerError:
                    return new OperationFailedException(_debugName.CreateCallerLog($"Internal Server Error on gateway. {e.Message}."), e);
                default:
                    // Reached for InvalidMessage and for any unlisted number, such as a standard
                    // JSON-RPC code like -32600.
                    return new OperationFailedException(_debugName.CreateCallerLog($"Something is not right. {e.Message}."), e);
            }
        }

        /// <summary>
        /// args is null only when this is called from Dispose.
        /// </summary>
        private void HandleDisconnect(object sender, JsonRpcDisconnectedEventArgs args)
        {
            Log.Debug(_debugName.CreateCallerLog("Control channel is disconnected."));
            if (args != null)
            {
                var message = $"Lost JSON-RPC connection: '{args.Description}' ('{args.Reason}')";
                // Stream errors are logged at debug level; every other disconnect reason is logged
                // as a warning.
                if (args.Reason == DisconnectedReason.StreamError)
                {
                    Log.Debug(message);
                }
                else
                {
                    Log.Warn(message);
                }
            }
            Connection = Interfaces.Connection.Disconnected;
        }
    }
}
