namespace Shared.Communication.Rpc
{
    /// <summary>
    ///     A pending RPC request waiting for its result.
    /// </summary>
    public abstract class RpcRequestBase
    {
        public abstract bool TrySetResult(object result);
        public abstract bool TrySetException(Exception e);
    }
}
