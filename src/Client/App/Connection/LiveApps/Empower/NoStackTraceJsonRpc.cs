/*
 * Extends StreamJsonRpc's JsonRpc so that error responses to failed requests keep the base error
 * code and message but carry no Data. This means exception details built from the server-side
 * exception are not sent to the remote side.
 */
using System;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
    public class NoStackTraceJsonRpc : StreamJsonRpc.JsonRpc
    {
        public NoStackTraceJsonRpc(IJsonRpcMessageHandler messageHandler, object target) : base(messageHandler, target)
        {
        }

        protected override JsonRpcError.ErrorDetail CreateErrorDetails(JsonRpcRequest request, Exception exception)
        {
            var details = base.CreateErrorDetails(request, exception);
            details.Data = null;
            return details;
        }
    }
}
