namespace Shared.Communication.Rpc
{
    /// <summary>
    ///     A JSON-RPC call failed with an error from the remote side.
    /// </summary>
    public class RpcException : Exception
    {
        public RpcException(RpcError rpcError) : base(rpcError?.Message)
        {
            RpcError = rpcError;
        }

        public RpcError RpcError { get; }
    }
}
